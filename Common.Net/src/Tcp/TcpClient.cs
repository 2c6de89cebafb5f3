/*
 * Wraps a raw TCP socket as a client that either dials out itself or, when handed an accepted
 * socket by the server, stands for one connection. Connect or ConnectAsync create a fresh socket
 * and raise Connected. Send loops until every byte is written. The receive loops read one burst at
 * a time and raise Received until the peer closes or an error occurs. Every failure path goes
 * through Disconnect, which raises Disconnected only when the socket was connected. A
 * compare-and-swap flag lets at most one receive loop run per instance, whether ConnectAndReceive,
 * Receive or the server started it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Common.Net.Extensions;

namespace Common.Net.Tcp;

/// <summary>
/// TcpClient
/// </summary>
public class TcpClient : IDisposable
{
    #region 事件
    /// <summary>
    /// 已連線事件處理器（主動或被動成功）
    /// </summary>
    /// <param name="client"></param>
    public delegate void ConnectedHandler(TcpClient client);
    /// <summary>
    /// 已連線事件（主動或被動成功）
    /// </summary>
    public event ConnectedHandler? Connected;
    internal void OnConnected(TcpClient client)
    {
        Volatile.Write(ref _connectedState, 1);
        Connected?.Invoke(client);
    }
    /// <summary>
    /// 已斷線事件處理器
    /// </summary>
    /// <param name="client"></param>
    public delegate void DisconnectedHandler(TcpClient client);
    /// <summary>
    /// 已斷線事件
    /// </summary>
    public event DisconnectedHandler? Disconnected;
    internal void OnDisconnected(TcpClient client) => Disconnected?.Invoke(client);
    /// <summary>
    /// 已發送事件處理器
    /// </summary>
    /// <param name="client"></param>
    /// <param name="data"></param>
    public delegate void SentHandler(TcpClient client, byte[] data);
    /// <summary>
    /// 已發送事件
    /// </summary>
    public event SentHandler? Sent;
    internal void OnSent(TcpClient client, byte[] data) => Sent?.Invoke(client, data);
    /// <summary>
    /// 已接收事件處理器
    /// </summary>
    /// <param name="client"></param>
    /// <param name="data"></param>
    public delegate void ReceivedHandler(TcpClient client, byte[] data);
    /// <summary>
    /// 已接收事件
    /// </summary>
    public event ReceivedHandler? Received;
    internal void OnReceived(TcpClient client, byte[] data) => Received?.Invoke(client, data);
    #endregion
    #region 公開欄位
    /// <summary>
    /// ID
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// 遠端EndPoint
    /// </summary>
    public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8001);
    /// <summary>
    /// 連線逾時
    /// </summary>
    public int ConnectTimeout { get; set; } = 10000;
    /// <summary>
    /// 傳送逾時
    /// </summary>
    public int SendTimeout { get; set; } = -1;
    /// <summary>
    /// 接收逾時
    /// </summary>
    public int ReceiveTimeout { get; set; } = -1;
    /// <summary>
    /// Backing field for ReceiveBufferSize; each receive loop and each SendAndReceive call
    /// allocates one buffer of this size, so a change applies only to reads started afterwards.
    /// </summary>
    private int _receiveBufferSize = 8192;
    /// <summary>
    /// Socket
    /// </summary>
    public Socket? Client { get; set; }
    /// <summary>
    /// 是否已連線
    /// </summary>
    public bool IsConnected
    {
        get
        {
            // Socket.Connected reports the state as of the last operation, so this can stay true
            // until a send or receive fails; a disposed socket reads as not connected instead of
            // throwing.
            try
            {
                return Client?.Connected ?? false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
    /// <summary>
    /// 接收緩衝區大小
    /// </summary>
    public int ReceiveBufferSize
    {
        get => _receiveBufferSize;
        set
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
            }

            _receiveBufferSize = value;
        }
    }
    #endregion
    #region 公開函式
    #region Connect
    /// <summary>
    /// 連線（阻塞）
    /// </summary>
    public void Connect()
    {
        // Returns early so a second call never replaces a live socket; otherwise a brand new
        // Socket is made each time, since a closed socket cannot connect again.
        if (IsConnected)
        {
            return;
        }
        Client = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        Client.SendTimeout = SendTimeout;
        Client.ReceiveTimeout = ReceiveTimeout;
        // BeginConnect plus its wait handle gives the blocking connect a timeout; with
        // ConnectTimeout of -1, WaitOne waits indefinitely.
        var result = Client.BeginConnect(RemoteEndPoint, null, null);
        var wait = result.AsyncWaitHandle;
        if (!wait.WaitOne(ConnectTimeout, true))
        {
            // On timeout the pending attempt is dropped by calling Disconnect before throwing.
            Disconnect();
            throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
        }
        try
        {
            // EndConnect rethrows any connection error such as a refused port; the catch below
            // closes the socket and passes that exception to the caller.
            Client.EndConnect(result);
            if(IsConnected)
            {
                OnConnected(this);
            }
            else
            {
                Disconnect();
            }
        }
        catch
        {
            Disconnect();
            throw;
        }
    }
    /// <summary>
    /// 連線（非阻塞）
    /// </summary>
    /// <returns></returns>
    public async Task ConnectAsync()
    {
        if (IsConnected)
        {
            return;
        }
        Client = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        Client.SendTimeout = SendTimeout;
        Client.ReceiveTimeout = ReceiveTimeout;
        // -1 means no connect timeout, so the token gets no delay; any other value cancels the
        // connect after that many milliseconds, e.g. the default 10000 cancels after 10 seconds.
        using var cts = ConnectTimeout == -1 ? new CancellationTokenSource() : new CancellationTokenSource(ConnectTimeout);
        try
        {
            await Client.ConnectAsync(RemoteEndPoint, cts.Token).ConfigureAwait(false);
            if (IsConnected)
            {
                OnConnected(this);
            }
            else
            {
                await DisconnectAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ConnectTimeout != -1)
        {
            await DisconnectAsync().ConfigureAwait(false);
            throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
        }
        catch
        {
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }
    }
    #endregion
    #region ConnectAndReceive
    /// <summary>
    /// 連線並自動接收資料（非阻塞）
    /// </summary>
    public void ConnectAndReceive()
    {
        // Connect throws on timeout or refusal, so no thread starts in those cases; if a loop
        // already owns this client, no second thread starts.
        Connect();
        if (IsConnected && TryBeginReceiveLoop())
        {
            try
            {
                var receiveThread = new Thread(ReceiveLoop)
                {
                    IsBackground = true
                };
                receiveThread.Start();
            }
            catch
            {
                // Releases the loop flag when the thread could not start; otherwise every later
                // receive call would return at once.
                EndReceiveLoop();
                throw;
            }
        }
    }
    /// <summary>
    /// 連線並自動接收資料（非阻塞，async 包裝）
    /// </summary>
    public async Task ConnectAndReceiveAsync()
    {
        await ConnectAsync().ConfigureAwait(false);
        if (IsConnected && TryBeginReceiveLoop())
        {
            // The loop is not awaited: this method completes once connected, and receive errors
            // surface only through Disconnected.
            _ = ReceiveLoopAsync();
        }
    }
    #endregion

    #region Disconnect
    /// <summary>
    /// 斷線（阻塞）
    /// </summary>
    public void Disconnect()
    {
        // Captured before closing so the event reflects whether this call ends a live connection;
        // if the instance was never connected, no Disconnected is raised. A failed send or receive
        // has already turned Socket.Connected false, so the flag set by OnConnected counts too.
        var wasConnected = (Interlocked.Exchange(ref _connectedState, 0) == 1) | IsConnected;
        Client?.SafeClose();
        if (wasConnected)
        {
            OnDisconnected(this);
        }
    }
    /// <summary>
    /// 斷線（非阻塞）
    /// </summary>
    public Task DisconnectAsync()
    {
        // Runs the blocking close and returns a finished task.
        Disconnect();
        return Task.CompletedTask;
    }
    #endregion

    #region Send
    /// <summary>
    /// 傳送（阻塞）
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public bool Send(byte[] data)
    {
        // Send connects on demand; because Connect is called outside the try, a failed or
        // timed-out connect throws out of Send rather than returning false.
        if (!IsConnected)
        {
            Connect();
        }
        if (!IsConnected)
        {
            return false;
        }
        try
        {
            int totalSent = 0;
            // Socket.Send may write only part of the array, so the offset advances until all bytes
            // are out, e.g. 10000 bytes sent as 6000 and then 4000.
            while (totalSent < data.Length)
            {
                int sent = Client!.Send(data, totalSent, data.Length - totalSent, SocketFlags.None);
                // A zero count is treated as a reset so it reaches the catch, which closes the
                // connection and reports false.
                if (sent <= 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                totalSent += sent;
            }
            // Raised only after the whole array is written, with the caller's own array.
            OnSent(this, data);
            return true;
        }
        catch
        {
            Disconnect();
            return false;
        }
    }
    /// <summary>
    /// 傳送（非阻塞）
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public async Task<bool> SendAsync(byte[] data)
    {
        if (!IsConnected)
        {
            await ConnectAsync().ConfigureAwait(false);
        }
        if (!IsConnected)
        {
            return false;
        }
        try
        {
            int totalSent = 0;
            while (totalSent < data.Length)
            {
                int sent = await Client!.SendAsync(data.AsMemory(totalSent, data.Length - totalSent), SocketFlags.None, CancellationToken.None).ConfigureAwait(false);
                if (sent <= 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                totalSent += sent;
            }
            OnSent(this, data);
            return true;
        }
        catch
        {
            await DisconnectAsync().ConfigureAwait(false);
            return false;
        }
    }
    #endregion

    #region Receive
    /// <summary>
    /// 接收資料（阻塞）
    /// </summary>
    public void Receive()
    {
        // Runs the loop on the calling thread and returns only when the connection ends; returns
        // at once if another loop already owns this client.
        if (!TryBeginReceiveLoop())
        {
            return;
        }

        ReceiveLoop();
    }
    /// <summary>
    /// 接收資料（非阻塞）
    /// </summary>
    public Task ReceiveAsync()
    {
        if (!TryBeginReceiveLoop())
        {
            return Task.CompletedTask;
        }

        return ReceiveLoopAsync();
    }
    /// <summary>
    /// 接收資料迴圈
    /// </summary>
    private void ReceiveLoop()
    {
        try
        {
            if (!IsConnected)
            {
                return;
            }

            // One buffer is reused for every read; ReceivePacket copies out each packet, so
            // handlers may keep the arrays they receive.
            byte[] receiveBuffer = new byte[ReceiveBufferSize];

            while (IsConnected)
            {
                try
                {
                    byte[]? data = ReceivePacket(receiveBuffer);
                    // Null means the peer closed its side (a zero-byte read), which ends the loop
                    // the same way an exception does.
                    if (data == null)
                    {
                        Disconnect();
                        break;
                    }
                    OnReceived(this, data);
                }
                catch
                {
                    Disconnect();
                    break;
                }
            }
        }
        finally
        {
            // The flag is released on every exit, including the early return when not connected,
            // so a later Receive can start a new loop.
            EndReceiveLoop();
        }
    }
    /// <summary>
    /// 接收資料迴圈 (非阻塞)
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        try
        {
            if (!IsConnected)
            {
                return;
            }

            byte[] receiveBuffer = new byte[ReceiveBufferSize];

            while (IsConnected)
            {
                try
                {
                    byte[]? data = await ReceivePacketAsync(receiveBuffer).ConfigureAwait(false);
                    if (data == null)
                    {
                        Disconnect();
                        break;
                    }
                    OnReceived(this, data);
                }
                catch
                {
                    Disconnect();
                    break;
                }
            }
        }
        finally
        {
            EndReceiveLoop();
        }
    }
    #endregion
    #region SendAndReceive
    /// <summary>
    /// 傳送並接收（阻塞）
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public byte[]? SendAndReceive(byte[] data)
    {
        if (!Send(data))
        {
            return null;
        }
        try
        {
            byte[] receiveBuffer = new byte[ReceiveBufferSize];
            // Reads straight from the socket without taking the loop flag, so the reply is simply
            // the next burst of bytes the socket delivers.
            byte[]? receivedData = ReceivePacket(receiveBuffer);
            if (receivedData == null)
            {
                Disconnect();
                return null;
            }
            OnReceived(this, receivedData);
            return receivedData;
        }
        catch
        {
            // Unlike Send, a receive error is rethrown after closing, so callers see the socket
            // exception.
            Disconnect();
            throw;
        }
    }

    /// <summary>
    /// 傳送並接收（非阻塞）
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public async Task<byte[]?> SendAndReceiveAsync(byte[] data)
    {
        if (!await SendAsync(data).ConfigureAwait(false))
        {
            return null;
        }
        try
        {
            byte[] receiveBuffer = new byte[ReceiveBufferSize];
            byte[]? receivedData = await ReceivePacketAsync(receiveBuffer).ConfigureAwait(false);
            if (receivedData == null)
            {
                await DisconnectAsync().ConfigureAwait(false);
                return null;
            }
            OnReceived(this, receivedData);
            return receivedData;
        }
        catch
        {
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }
    }
    #endregion
    #endregion

    #region 私有函式
    #region ReceivePacket
    /// <summary>
    /// 接收數據包的通用方法
    /// </summary>
    private byte[]? ReceivePacket(byte[] buffer)
    {
        // Receive blocks until at least one byte arrives, throws if ReceiveTimeout expires, and
        // returns 0 only when the peer has shut down its side.
        int received = Client!.Receive(buffer, SocketFlags.None);
        if (received == 0)
        {
            return null;
        }
        // When nothing more is queued, the bytes just read become the packet, copied into an array
        // of exactly that length.
        if (Client!.Available == 0)
        {
            byte[] result = new byte[received];
            Buffer.BlockCopy(buffer, 0, result, 0, received);
            return result;
        }
        // Otherwise everything already queued is drained into one array, e.g. a full 8192-byte
        // read with 3000 more bytes available starts an 11192-byte stream and returns 11192 bytes
        // if nothing else arrives meanwhile; packet boundaries follow arrival timing, not the
        // sender's writes.
        using var ms = new System.IO.MemoryStream(received + Client!.Available);
        ms.Write(buffer, 0, received);
        while (Client!.Available > 0)
        {
            received = Client!.Receive(buffer, SocketFlags.None);
            if (received == 0)
            {
                // A close seen mid-drain discards the bytes already gathered and reports the
                // connection as closed.
                return null;
            }
            ms.Write(buffer, 0, received);
        }
        return ms.ToArray();
    }
    #endregion
    #region ReceivePacketAsync
    /// <summary>
    /// Same draining rules as ReceivePacket, with Available still polled synchronously between
    /// reads.
    /// </summary>
    private async Task<byte[]?> ReceivePacketAsync(byte[] buffer)
    {
        int received = await Client!.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
        if (received == 0)
        {
            return null;
        }
        if (Client!.Available == 0)
        {
            byte[] result = new byte[received];
            Buffer.BlockCopy(buffer, 0, result, 0, received);
            return result;
        }
        using var ms = new System.IO.MemoryStream(received + Client!.Available);
        await ms.WriteAsync(buffer, 0, received).ConfigureAwait(false);
        while (Client!.Available > 0)
        {
            received = await Client!.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
            if (received == 0)
            {
                return null;
            }
            await ms.WriteAsync(buffer, 0, received).ConfigureAwait(false);
        }
        return ms.ToArray();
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
            Disconnect();
        }
    }

    /// <summary>
    /// 0 while no receive loop runs and 1 while one does; shared by ConnectAndReceive, Receive,
    /// ReceiveAsync and the server's per-client loops.
    /// </summary>
    private int _receiveLoopState;

    /// <summary>
    /// 1 from OnConnected until Disconnect; lets Disconnect raise Disconnected after a socket error.
    /// </summary>
    private int _connectedState;

    /// <summary>
    /// Atomically moves 0 to 1 and returns true only for the caller that won, so two threads cannot
    /// start loops at the same time.
    /// </summary>
    private bool TryBeginReceiveLoop() =>
        Interlocked.CompareExchange(ref _receiveLoopState, 1, 0) == 0;

    private void EndReceiveLoop() =>
        Volatile.Write(ref _receiveLoopState, 0);
}
