/*
 * Starts an MQTT broker on a loopback port and checks that a client subscribed to a topic gets
 * back the message it publishes there. A second test checks that a client with neither Host nor
 * Builder refuses to initialize.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Net.Mqtt;
using MqttClient = Common.Net.Mqtt.MqttClient;
using MQTTnet;
using MQTTnet.Server;

namespace Common.Tests.Net;

public class MqttTests
{
    [Fact]
    public async Task ClientReceivesItsOwnPublishedMessageThroughTheServer()
    {
        // Port 0 picks a free port, which the listener gives up again before the broker binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new Common.Net.Mqtt.MqttServer
        {
            Builder = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port)
        }.Initialize();
        await server.Server!.StartAsync();

        using var client = new MqttClient { Host = "127.0.0.1", Port = port }.Initialize();
        // RunContinuationsAsynchronously keeps the awaiting test code off the client's message
        // callback.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Client!.ApplicationMessageReceivedAsync += e =>
        {
            received.TrySetResult(e.ApplicationMessage.Topic + ":" + Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
            return Task.CompletedTask;
        };
        await client.Client.ConnectAsync(client.Options);
        Assert.True(client.IsConnected);
        await client.Client.SubscribeAsync("test/topic");
        await client.Client.PublishStringAsync("test/topic", "hello");

        // Within fails the test after ten seconds if no message arrives.
        Assert.Equal("test/topic:hello", await TcpTests.Within(received.Task));
        await client.Client.DisconnectAsync();
        await server.Server.StopAsync();
    }

    [Fact]
    public void InitializeWithoutHostOrBuilderThrows()
    {
        Assert.Throws<InvalidOperationException>(() => new MqttClient().Initialize());
    }
}
