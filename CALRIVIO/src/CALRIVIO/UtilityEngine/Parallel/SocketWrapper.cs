/*
 * Wraps a System.Net.Sockets.Socket behind ISocket, passing each call straight to the held socket
 * so callers can depend on the interface instead of the concrete type. Accepting a connection
 * yields a new wrapper around the accepted socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CALRIVIO.UtilityEngine.Parallel;

public class SocketWrapper : ISocket, IDisposable
{
    /// <summary>
    /// Set only by the constructor and read by every member, so a null socket passed in makes each
    /// call except Dispose throw.
    /// </summary>
    private Socket Internal;
    public EndPoint RemoteEndPoint => Internal.RemoteEndPoint;

    public SocketWrapper(Socket socket)
    {
        Internal = socket;
    }

    public void Bind(EndPoint ep)
    {
        Internal.Bind(ep);
    }

    public ValueTask<int> ReceiveAsync(Memory<byte> data, SocketFlags flags, CancellationToken token)
    {
        return Internal.ReceiveAsync(data, flags, token);
    }

    public ValueTask<int> SendAsync(ReadOnlyMemory<byte> data, SocketFlags flags, CancellationToken token)
    {
        return Internal.SendAsync(data, flags, token);
    }

    public void Listen(int count)
    {
        // count caps how many pending connections may wait to be accepted.
        Internal.Listen(count);
    }

    public IAsyncResult BeginAccept(AsyncCallback cb, object state) => Internal.BeginAccept(cb, state);

    /// <summary>
    /// Each accepted connection gets its own wrapper, which the caller owns and must dispose
    /// separately from this listening socket.
    /// </summary>
    public ISocket EndAccept(IAsyncResult asyncResult) => new SocketWrapper(Internal.EndAccept(asyncResult));

    /// <summary>
    /// With reuse true the socket may be connected again after disconnecting.
    /// </summary>
    public void Disconnect(bool reuse)
    {
        Internal.Disconnect(reuse);
    }

    public ValueTask ConnectAsync(EndPoint ep, CancellationToken token)
    {
        return Internal.ConnectAsync(ep, token);
    }

    public void Close()
    {
        Internal.Close();
    }

    /// <summary>
    /// The disposing flag is not read. The null check lets disposal pass when the wrapper was built
    /// around a null socket.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        Internal?.Dispose();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
