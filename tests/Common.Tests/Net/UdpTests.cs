/*
 * Exercise the UDP server and client over loopback sockets bound to port 0, so the operating
 * system picks free ports. The first test echoes datagrams between a UdpServer and two UdpClient
 * instances, one event-driven and one blocking. The second shows that both SendAndReceiveAsync
 * forms end with a cancellation exception when the peer stays silent. The third shows that a send
 * to a closed port later raises Disconnected. Results from receive callbacks reach the test body
 * through TaskCompletionSource objects awaited via TcpTests.Within.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Net.Udp;
using UdpClient = Common.Net.Udp.UdpClient;

namespace Common.Tests.Net;

public class UdpTests
{
    [Fact]
    public async Task ServerAnswersTheSenderOfEachDatagram()
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises Received.
        var serverReceived = new TaskCompletionSource<(string, EndPoint)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clientReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = new UdpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        // Echoes each datagram to its sender with an "echo:" prefix. TrySetResult keeps only the
        // first datagram, so the caller's later datagrams do not change the recorded result.
        server.Received += (s, data, remote) =>
        {
            serverReceived.TrySetResult((Encoding.ASCII.GetString(data), remote));
            s.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(data)), remote);
        };
        server.StartAndReceive();
        // This is the port actually assigned for the port-0 request, and every client below
        // targets it.
        var endPoint = server.Server.LocalEndPoint!;

        using var client = new UdpClient { RemoteEndPoint = endPoint };
        client.Received += (_, data) => clientReceived.TrySetResult(Encoding.ASCII.GetString(data));
        client.ConnectAndReceive();
        Assert.True(client.Send(Encoding.ASCII.GetBytes("hi")));

        var (text, remote) = await TcpTests.Within(serverReceived.Task);
        Assert.Equal("hi", text);
        // The server sees the client's bound local endpoint as the sender, and the echo goes back
        // to that endpoint.
        Assert.Equal(client.Client.LocalEndPoint, remote);
        Assert.Equal("echo:hi", await TcpTests.Within(clientReceived.Task));

        // A second client that never calls ConnectAndReceive. SendAndReceive sends one datagram
        // and then blocks for one reply, bounded by ReceiveTimeout.
        using var caller = new UdpClient { RemoteEndPoint = endPoint, ReceiveTimeout = 10000 };
        Assert.Equal("echo:ping", Encoding.ASCII.GetString(caller.SendAndReceive(Encoding.ASCII.GetBytes("ping"))));
        // A send from the IPv4 loopback server to an IPv6 address is expected to report false. The
        // next two lines check that this failure leaves the server running and still answering.
        Assert.False(server.Send([1], new IPEndPoint(IPAddress.IPv6Loopback, 9)));
        Assert.True(server.IsRunning);
        Assert.Equal("echo:pong", Encoding.ASCII.GetString(caller.SendAndReceive(Encoding.ASCII.GetBytes("pong"))));
        server.Stop();
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task SendAndReceiveAsyncGivesUpAfterReceiveTimeout()
    {
        // Bound but never read, so nothing ever replies to datagrams sent to it.
        using var silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var server = new UdpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0), ReceiveTimeout = 200 };
        using var client = new UdpClient { RemoteEndPoint = silent.LocalEndPoint!, ReceiveTimeout = 200 };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TcpTests.Within(server.SendAndReceiveAsync([1], silent.LocalEndPoint!)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TcpTests.Within(client.SendAndReceiveAsync([1])));
    }

    [Fact]
    public async Task RefusedByAPortWhereNothingListensRaisesDisconnected()
    {
        // Binding and then closing yields a loopback port that now has no listener.
        var free = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        free.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var endPoint = free.LocalEndPoint!;
        free.Close();
        var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var client = new UdpClient { RemoteEndPoint = endPoint };
        client.Disconnected += _ => disconnected.TrySetResult(true);
        client.ConnectAndReceive();

        // The send itself succeeds. The refusal from the closed port arrives afterwards and
        // surfaces as Disconnected.
        Assert.True(client.Send(Encoding.ASCII.GetBytes("hi")));
        Assert.True(await TcpTests.Within(disconnected.Task));
    }
}
