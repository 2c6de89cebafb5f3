/*
 * Holds the settings for one MQTTnet client and builds its options and client object; Initialize
 * does not connect, so callers connect Client with Options themselves.
 */
using System;
using System.Net.Sockets;
using MQTTnet;

namespace Common.Net.Mqtt;

public class MqttClient : IDisposable
{
    #region 公開欄位
    public Guid Id { get; } = Guid.NewGuid();
    public bool IsConnected
    {
        get
        {
            try
            {
                // A disposed client reads as not connected instead of throwing.
                return Client?.IsConnected ?? false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public MqttClientOptionsBuilder? Builder { get; set; }
    public MqttClientOptions? Options { get; set; }
    public IMqttClient? Client { get; set; }
    #endregion

    #region 公開函式
    public MqttClient Initialize()
    {
        if (Builder == null)
        {
            // Host is needed only when no Builder was given; Id becomes the MQTT client id and a
            // clean session is requested.
            if (string.IsNullOrWhiteSpace(Host))
            {
                throw new InvalidOperationException("Host is required when Builder is not provided.");
            }
            Builder = new MqttClientOptionsBuilder()
                .WithClientId(Id.ToString())
                .WithTcpServer(Host, Port, AddressFamily.Unspecified)
                .WithCredentials(Username, Password)
                .WithCleanSession(true);
        }
        // Options are built once and kept, so changes to Host, Port or credentials take effect
        // only after Options and Builder are cleared and Initialize runs again.
        Options ??= Builder.Build();
        // Any earlier client is disposed before a new one replaces it.
        Client?.Dispose();
        Client = new MqttClientFactory().CreateMqttClient();
        return this;
    }
    #endregion

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Client?.Dispose();
        }
    }
}
