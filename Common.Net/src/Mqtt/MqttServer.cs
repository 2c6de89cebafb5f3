/*
 * Builds options and an MQTTnet server object, defaulting to the library's default endpoint;
 * Initialize only creates the server, and starting it is left to the caller.
 */
using System;

using MQTTnet.Server;

namespace Common.Net.Mqtt;

public class MqttServer : IDisposable
{
    #region 公開欄位
    public Guid Id { get; } = Guid.NewGuid();
    public MqttServerOptionsBuilder? Builder { get; set; }
    public MqttServerOptions? Options { get; set; }
    public MQTTnet.Server.MqttServer? Server { get; set; }
    #endregion

    #region 公開函式
    public MqttServer Initialize()
    {
        Builder ??= new MqttServerOptionsBuilder()
            .WithDefaultEndpoint();
        Options ??= Builder.Build();
        // Re-initializing disposes the previous server and builds a new one from the kept Options.
        Server?.Dispose();
        Server = new MqttServerFactory().CreateMqttServer(Options);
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
            Server?.Dispose();
        }
    }
}
