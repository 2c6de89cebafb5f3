using System.Net;
using System.Text;
using Common.Net.Udp;

namespace Common.Tests.Net;

public class UdpTests
{
    [Fact]
    public async Task ServerAnswersTheSenderOfEachDatagram()
    {
        var serverReceived = new TaskCompletionSource<(string, EndPoint)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clientReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = new UdpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        server.Received += (s, data, remote) =>
        {
            serverReceived.TrySetResult((Encoding.ASCII.GetString(data), remote));
            s.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(data)), remote);
        };
        server.StartAndReceive();
        var endPoint = server.Server.LocalEndPoint!;

        using var client = new UdpClient { RemoteEndPoint = endPoint };
        client.Received += (_, data) => clientReceived.TrySetResult(Encoding.ASCII.GetString(data));
        client.ConnectAndReceive();
        Assert.True(client.Send(Encoding.ASCII.GetBytes("hi")));

        var (text, remote) = await TcpTests.Within(serverReceived.Task);
        Assert.Equal("hi", text);
        Assert.Equal(client.Client.LocalEndPoint, remote);
        Assert.Equal("echo:hi", await TcpTests.Within(clientReceived.Task));

        using var caller = new UdpClient { RemoteEndPoint = endPoint, ReceiveTimeout = 10000 };
        Assert.Equal("echo:ping", Encoding.ASCII.GetString(caller.SendAndReceive(Encoding.ASCII.GetBytes("ping"))));
        server.Stop();
        Assert.False(server.IsRunning);
    }
}
