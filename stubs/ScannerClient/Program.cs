// Stand-in for the outside CALRIVIO scanner, the client of the parser's unix socket
// (`--unix-socket PATH`): connects to the socket path given first, sends each following argument
// as one JSON line and prints each reply line.
// Example: dotnet run --project stubs/ScannerClient -- parser.sock '{"command":"ping"}'
using System.Net.Sockets;
using System.Text;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: ScannerClient SOCKET_PATH [JSON_LINE...]");
    return 1;
}
using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
socket.Connect(new UnixDomainSocketEndPoint(args[0]));
using var stream = new NetworkStream(socket);
using var reader = new StreamReader(stream, Encoding.UTF8);
foreach (var line in args.Skip(1))
{
    stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
    Console.WriteLine(reader.ReadLine() ?? "<connection closed>");
}
return 0;
