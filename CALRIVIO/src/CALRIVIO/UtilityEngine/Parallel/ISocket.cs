/*
 * Puts socket operations behind an interface: bind, listen and Begin/End accept for servers, async
 * connect, send and receive, plus disconnect and close.
 */
using System.Net;
using System.Net.Sockets;

namespace CALRIVIO.UtilityEngine.Parallel;

public interface ISocket : IDisposable
{
	EndPoint? RemoteEndPoint { get; }

	void Listen(int count);
	void Bind(EndPoint ep);

	IAsyncResult BeginAccept(AsyncCallback cb, object state);
	/// <summary>
	/// Accepted connections come back as ISocket too, behind the same abstraction.
	/// </summary>
	ISocket EndAccept(IAsyncResult asyncResult);

	ValueTask<int> ReceiveAsync(Memory<byte> data, SocketFlags flags, CancellationToken token);
	ValueTask<int> SendAsync(ReadOnlyMemory<byte> data, SocketFlags flags, CancellationToken token);

	ValueTask ConnectAsync(EndPoint ep, CancellationToken token);
	void Disconnect(bool reuse);

	void Close();
}
