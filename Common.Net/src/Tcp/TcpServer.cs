/*
 * Listens on LocalEndPoint and turns each accepted socket into a TcpClient that stays in Clients
 * while connected. Start binds and listens. An accept loop, run on a background thread or as an
 * unawaited task, accepts sockets, registers each one and starts that client's own receive loop.
 * Stop closes every client and then the listening socket, which makes a pending accept fail and
 * ends the loop. Clients is guarded by locking the list itself, both here and in the Disconnected
 * handler each client is given.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Common.Net.Extensions;

namespace Common.Net.Tcp;

/// <summary>
/// TcpServer
/// </summary>
public class TcpServer : IDisposable
{
    #region 事件
    /// <summary>
    /// 啟動事件處理器
    /// </summary>
    /// <param name="server"></param>
    public delegate void StartedHandler(TcpServer server);
    /// <summary>
    /// 啟動事件
    /// </summary>
    public event StartedHandler? Started;
    internal void OnStarted(TcpServer server) => Started?.Invoke(server);
    /// <summary>
    /// 停止事件處理器
    /// </summary>
    /// <param name="server"></param>
    public delegate void StoppedHandler(TcpServer server);
    /// <summary>
    /// 停止事件
    /// </summary>
    public event StoppedHandler? Stopped;
    internal void OnStopped(TcpServer server) => Stopped?.Invoke(server);
    /// <summary>
    /// 接受客戶端事件處理器
    /// </summary>
    /// <param name="server"></param>
    /// <param name="client"></param>
    public delegate void AcceptedHandler(TcpServer server, TcpClient client);
    /// <summary>
    /// 接受客戶端事件
    /// </summary>
    public event AcceptedHandler? Accepted;
    internal void OnAccepted(TcpServer server, TcpClient client) => Accepted?.Invoke(server, client);
    #endregion
    #region 公開欄位
    /// <summary>
    /// ID
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// 是否正在執行
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Backed by a volatile field so an accept loop on another thread sees Stop setting it to
    /// false.
    /// </summary>
    public bool IsRunning
    {
        get => _isRunning;
        set => _isRunning = value;
    }
    /// <summary>
    /// 目前連線客戶端列表
    /// </summary>
    public List<TcpClient> Clients { get; } = new();
    /// <summary>
    /// 本地EndPoint
    /// </summary>
    public EndPoint LocalEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8002);
    /// <summary>
    /// 傳送逾時
    /// </summary>
    public int SendTimeout { get; set; } = -1;
    /// <summary>
    /// 接收逾時
    /// </summary>
    public int ReceiveTimeout { get; set; } = -1;
    /// <summary>
    /// 堆積數量
    /// </summary>
    public int Backlog { get; set; } = 1024;
    /// <summary>
    /// Server Socket
    /// </summary>
    public Socket? Server { get; set; }
    #endregion

    #region 公開函式

    #region Start
    /// <summary>
    /// 啟動伺服器（阻塞）
    /// </summary>
    public void Start()
    {
        // Returns while running; otherwise any leftover listening socket is closed and a new one
        // made, since a closed socket cannot be bound again.
        if (IsRunning)
        {
            return;
        }
        Server?.SafeClose();
        Server = new Socket(LocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        Server.SendTimeout = SendTimeout;
        Server.ReceiveTimeout = ReceiveTimeout;
        try
        {
            Server.Bind(LocalEndPoint);
            // Backlog, 1024 by default, caps connections waiting to be accepted; IsRunning turns
            // true only after Bind and Listen both succeed.
            Server.Listen(Backlog);
            IsRunning = true;
            OnStarted(this);
        }
        catch
        {
            // A bind failure, such as the port already in use, closes the new socket and rethrows
            // with IsRunning still false.
            Server.SafeClose();
            throw;
        }
    }
    /// <summary>
    /// 啟動伺服器（非阻塞）
    /// </summary>
    /// <returns></returns>
    public Task StartAsync()
    {
        Start();
        return Task.CompletedTask;
    }
    #endregion
    #region StartAndAccept
    /// <summary>
    /// 啟動伺服器並自動接受客戶端（非阻塞）
    /// </summary>
    public void StartAndAccept()
    {
        Start();
        // The flag keeps a second accept thread from starting while a loop is already running.
        if (IsRunning && TryBeginAcceptLoop())
        {
            try
            {
                var acceptThread = new Thread(AcceptLoop)
                {
                    IsBackground = true
                };
                acceptThread.Start();
            }
            catch
            {
                EndAcceptLoop();
                throw;
            }
        }
    }
    /// <summary>
    /// 啟動伺服器並自動接受客戶端（非阻塞，async 包裝）
    /// </summary>
    public async Task StartAndAcceptAsync()
    {
        await StartAsync().ConfigureAwait(false);
        if (IsRunning && TryBeginAcceptLoop())
        {
            // Not awaited; the loop keeps running after this method returns, until Stop.
            _ = AcceptLoopAsync();
        }
    }
    #endregion

    #region Stop
    /// <summary>
    /// 停止伺服器（阻塞）
    /// </summary>
    public void Stop()
    {
        var wasRunning = IsRunning;
        // Cleared first so the accept loop treats the failure caused by closing the socket below
        // as a stop and exits.
        IsRunning = false;
        lock (Clients)
        {
            // Iterates over a copy because each Disconnect raises the client's handler, which
            // removes it from Clients on this same thread while the lock is held.
            foreach (var client in Clients.ToArray())
            {
                client.Disconnect();
            }
            Clients.Clear();
        }
        Server?.SafeClose();
        if (wasRunning)
        {
            OnStopped(this);
        }
    }
    /// <summary>
    /// 停止伺服器（非阻塞）
    /// </summary>
    public Task StopAsync()
    {
        Stop();
        return Task.CompletedTask;
    }
    #endregion

    #region Accept
    /// <summary>
    /// 接受客戶端連線（阻塞）
    /// </summary>
    public void Accept()
    {
        if (!TryBeginAcceptLoop())
        {
            return;
        }

        // Blocks the caller until the server stops.
        AcceptLoop();
    }
    /// <summary>
    /// 接受客戶端連線（非阻塞）
    /// </summary>
    public Task AcceptAsync()
    {
        if (!TryBeginAcceptLoop())
        {
            return Task.CompletedTask;
        }

        return AcceptLoopAsync();
    }
    /// <summary>
    /// 接受客戶端連線迴圈
    /// </summary>
    private void AcceptLoop()
    {
        try
        {
            while (IsRunning)
            {
                Socket client;
                try
                {
                    // Accept blocks; after Stop closes the socket it throws and the loop ends,
                    // while other accept errors are skipped and the loop retries.
                    client = Server!.Accept();
                }
                catch
                {
                    if (!IsRunning)
                    {
                        break;
                    }
                    continue;
                }
                var tcpClient = RegisterClient(client);
                // One background thread per client runs its blocking receive loop, so each
                // connected client holds a thread.
                var clientThread = new Thread(tcpClient.Receive)
                {
                    IsBackground = true
                };
                clientThread.Start();
            }
        }
        finally
        {
            EndAcceptLoop();
        }
    }
    /// <summary>
    /// 接受客戶端連線迴圈 (非阻塞)
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        try
        {
            while (IsRunning)
            {
                Socket client;
                try
                {
                    client = await Server!.AcceptAsync().ConfigureAwait(false);
                }
                catch
                {
                    if (!IsRunning)
                    {
                        break;
                    }
                    continue;
                }
                var tcpClient = RegisterClient(client);
                _ = tcpClient.ReceiveAsync();
            }
        }
        finally
        {
            EndAcceptLoop();
        }
    }
    #endregion
    #endregion

    #region 私有函式
    #region RegisterClient
    /// <summary>
    /// 註冊客戶端（內部方法）
    /// </summary>
    private TcpClient RegisterClient(Socket socket)
    {
        // Accepted sockets get the server's timeouts; the copies on the TcpClient matter only if
        // it later reconnects through Connect.
        socket.SendTimeout = SendTimeout;
        socket.ReceiveTimeout = ReceiveTimeout;

        var tcpClient = new TcpClient
        {
            Client = socket,
            RemoteEndPoint = socket.RemoteEndPoint!,
            SendTimeout = SendTimeout,
            ReceiveTimeout = ReceiveTimeout
        };
        // Subscribed before the client is added, so a client that disconnects at any later point
        // removes itself.
        tcpClient.Disconnected += (c) =>
        {
            lock (Clients)
            {
                Clients.Remove(c);
            }
        };
        lock (Clients)
        {
            // Stop may have cleared Clients while this socket was being accepted; such a socket is
            // closed here, and the receive loop started for it returns at once.
            if (!IsRunning)
            {
                socket.SafeClose();
                return tcpClient;
            }
            Clients.Add(tcpClient);
        }
        // Accepted fires before the receive loop starts, since callers start it after this
        // returns, so handlers can subscribe to Received without missing the first packet.
        OnAccepted(this, tcpClient);
        tcpClient.OnConnected(tcpClient);
        return tcpClient;
    }
    #endregion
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
            // Disposing runs Stop, closing all clients and the listener.
            Stop();
        }
    }

    /// <summary>
    /// The same 0/1 single-loop flag as in TcpClient, here guarding the accept loop.
    /// </summary>
    private int _acceptLoopState;

    private bool TryBeginAcceptLoop() =>
        Interlocked.CompareExchange(ref _acceptLoopState, 1, 0) == 0;

    private void EndAcceptLoop() =>
        Volatile.Write(ref _acceptLoopState, 0);
}
