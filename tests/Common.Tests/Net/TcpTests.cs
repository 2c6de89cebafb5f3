/*
 * Exercises TcpServer and TcpClient on loopback with an echo server that answers each receive with
 * "echo:" plus the data. The tests cover sync and async connect, send and receive, the server's
 * Clients list growing and shrinking, Stop disconnecting the remaining clients, a peer reset and a
 * refused connect. Within and Until are shared timing helpers, also used by the other network
 * tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Net.Tcp;
using TcpClient = Common.Net.Tcp.TcpClient;

namespace Common.Tests.Net;

public class TcpTests
{
    /// <summary>
    /// WaitAsync throws TimeoutException after ten seconds, so a missing event fails the test
    /// instead of hanging it.
    /// </summary>
    internal static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    internal static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }
        // The condition is checked once more after the loop, so it fails the test only if it is
        // still false at the deadline.
        Assert.True(condition());
    }

    private static TcpServer EchoServer(TaskCompletionSource<string> serverReceived)
    {
        var server = new TcpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        server.Accepted += (_, client) => client.Received += (c, data) =>
        {
            // TrySetResult keeps only the first message; later receives are still echoed.
            serverReceived.TrySetResult(Encoding.ASCII.GetString(data));
            c.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(data)));
        };
        return server;
    }

    [Fact]
    public async Task ServerAcceptsClientsThatSendAndReceive()
    {
        var serverReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clientReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clientDisconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stopped is expected to be raised during Stop itself, since it is asserted right
        // afterwards without waiting.
        var stopped = false;
        using var server = EchoServer(serverReceived);
        server.Stopped += _ => stopped = true;
        server.StartAndAccept();
        var endPoint = server.Server!.LocalEndPoint!;

        using var client = new TcpClient { RemoteEndPoint = endPoint };
        client.Received += (_, data) => clientReceived.TrySetResult(Encoding.ASCII.GetString(data));
        client.Disconnected += _ => clientDisconnected.TrySetResult(true);
        client.ConnectAndReceive();
        Assert.True(client.Send(Encoding.ASCII.GetBytes("hi")));

        Assert.Equal("hi", await Within(serverReceived.Task));
        Assert.Equal("echo:hi", await Within(clientReceived.Task));

        // caller is never connected explicitly; SendAndReceive is expected to connect, reach the
        // echo handler and show up as the server's second client.
        using var caller = new TcpClient { RemoteEndPoint = endPoint };
        Assert.Equal("echo:ping", Encoding.ASCII.GetString(caller.SendAndReceive(Encoding.ASCII.GetBytes("ping"))!));
        // The count is polled with Until because it can lag behind the client's own calls.
        Until(() => server.Clients.Count == 2);
        caller.Disconnect();
        Until(() => server.Clients.Count == 1);

        server.Stop();
        Assert.True(stopped);
        Assert.Empty(server.Clients);
        // Stopping the server must also raise Disconnected on the client still attached to it.
        Assert.True(await Within(clientDisconnected.Task));
    }

    [Fact]
    public async Task AsyncServerAndClient()
    {
        var serverReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clientReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = EchoServer(serverReceived);
        await server.StartAndAcceptAsync();

        using var client = new TcpClient { RemoteEndPoint = server.Server!.LocalEndPoint! };
        client.Received += (_, data) => clientReceived.TrySetResult(Encoding.ASCII.GetString(data));
        await client.ConnectAndReceiveAsync();
        Assert.True(await client.SendAsync(Encoding.ASCII.GetBytes("hey")));

        Assert.Equal("hey", await Within(serverReceived.Task));
        Assert.Equal("echo:hey", await Within(clientReceived.Task));
        Until(() => server.Clients.Count == 1);
        await client.DisconnectAsync();
        Until(() => server.Clients.Count == 0);
    }

    [Fact]
    public async Task ResetByThePeerRaisesDisconnected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var client = new TcpClient { RemoteEndPoint = listener.LocalEndpoint };
        client.Disconnected += _ => disconnected.TrySetResult(true);
        client.ConnectAndReceive();
        using var peer = listener.AcceptSocket();
        listener.Stop();

        // Linger on with a zero timeout makes Close send a reset instead of a normal shutdown.
        peer.LingerState = new LingerOption(true, 0);
        peer.Close();

        Assert.True(await Within(disconnected.Task));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void ConnectWhereNothingListensThrowsWithoutConnected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endPoint = listener.LocalEndpoint;
        listener.Stop();
        var connected = false;
        using var client = new TcpClient { RemoteEndPoint = endPoint };
        client.Connected += _ => connected = true;

        // The port was released before connecting, so nothing listens there; the exception must
        // come before Connected is raised.
        Assert.Throws<SocketException>(client.Connect);
        Assert.False(connected);
        Assert.False(client.IsConnected);
    }
}
