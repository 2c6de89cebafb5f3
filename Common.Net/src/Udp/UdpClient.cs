/*
 * Wraps a datagram Socket connected to RemoteEndPoint, so sends need no address and the socket
 * takes datagrams only from that peer. Connect or ConnectAsync builds a fresh socket whenever
 * IsConnected is false, copies the timeouts onto it and raises Connected. Errors during a send or
 * a receive call Disconnect, which closes the socket and raises Disconnected; the next Send then
 * reconnects. Receive loops run on a background thread, as an unawaited task or on the caller's
 * thread, and _receiveLoopState lets one run at a time. _connectedState remembers a raised
 * Connected, so Disconnect can still report the drop after the socket's own flag went false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common.Net.Extensions;

namespace Common.Net.Udp
{
    /// <summary>
    /// UDP 客户端实现（无连接协议）。
    /// 通过“首次发送时触发 Socket.Connect”来实现“逻辑连接”语义，
    /// 以便在发送失败时快速重建 Socket。
    /// </summary>
    public class UdpClient : IDisposable
    {
        /// <summary>构造函数。</summary>
        public UdpClient() { }

        /// <summary>连接建立事件委托。</summary>
        public delegate void ConnectedHandler(UdpClient client);
        /// <summary>连接断开事件委托。</summary>
        public delegate void DisconnectedHandler(UdpClient client);
        /// <summary>收到数据事件委托。</summary>
        public delegate void ReceivedHandler(UdpClient client, byte[] data);
        /// <summary>发送数据事件委托。</summary>
        public delegate void SentHandler(UdpClient client, byte[] data);

        /// <summary>客户端实例唯一 Id。</summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>地址族。</summary>
        public AddressFamily AddressFamily { get; set; } = AddressFamily.InterNetwork;

        /// <summary>远程目标地址。</summary>
        public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8001);

        /// <summary>连接超时（毫秒）。</summary>
        public int ConnectTimeout { get; set; } = 10_000;

        /// <summary>发送超时（毫秒）。-1 表示无限等待。</summary>
        public int SendTimeout { get; set; } = -1;

        /// <summary>接收超时（毫秒）。-1 表示无限等待。</summary>
        public int ReceiveTimeout { get; set; } = -1;

        /// <summary>
        /// Backing field for ReceiveBufferSize. Each loop and each SendAndReceive call allocates
        /// its buffer from this value when it starts, so a change affects only buffers allocated
        /// afterwards.
        /// </summary>
        private int _receiveBufferSize = 8192;

        /// <summary>接收缓冲区大小，必须大于 0。</summary>
        public int ReceiveBufferSize
        {
            get => _receiveBufferSize;
            set
            {
                // Zero or negative sizes are rejected here, so no receive call is ever made with
                // an empty buffer.
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
                _receiveBufferSize = value;
            }
        }

        /// <summary>底层 UDP Socket。</summary>
        public Socket Client { get; set; }

        /// <summary>是否处于逻辑连接状态（Socket 已释放时为 false）。</summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    // Before the first Connect, Client is null and this yields false; a disposed
                    // socket that throws on this read is also reported as not connected.
                    return Client?.Connected ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <summary>连接建立时触发。</summary>
        public event ConnectedHandler Connected;
        /// <summary>连接断开时触发。</summary>
        public event DisconnectedHandler Disconnected;
        /// <summary>发送成功时触发。</summary>
        public event SentHandler Sent;
        /// <summary>接收到数据时触发。</summary>
        public event ReceivedHandler Received;

        internal void OnConnected(UdpClient client)
        {
            // The flag is set before handlers run, so a Connected handler that calls Disconnect
            // still causes Disconnected to be raised.
            Volatile.Write(ref _connectedState, 1);
            Connected?.Invoke(client);
        }
        internal void OnDisconnected(UdpClient client) => Disconnected?.Invoke(client);
        internal void OnSent(UdpClient client, byte[] data) => Sent?.Invoke(client, data);
        internal void OnReceived(UdpClient client, byte[] data) => Received?.Invoke(client, data);

        /// <summary>
        /// Claimed 0→1 by TryBeginReceiveLoop and reset by EndReceiveLoop in every loop's finally
        /// block.
        /// </summary>
        private int _receiveLoopState; // 0 = 当前无接收循环，1 = 已有一个接收循环
        private int _connectedState; // 1 = 已触发 Connected 且尚未 Disconnect（收发出错后 Socket.Connected 已为 false）

        /// <summary>
        /// 阻塞建立逻辑连接（基于 Socket.Connect + 超时控制）。
        /// </summary>
        public void Connect()
        {
            if (IsConnected) return;

            Client = new Socket(AddressFamily, SocketType.Dgram, ProtocolType.Udp)
            {
                SendTimeout = SendTimeout,
                ReceiveTimeout = ReceiveTimeout
            };
            Client.TryEnableDontFragment();

            // BeginConnect plus WaitOne bounds the blocking connect by ConnectTimeout; -1 makes
            // WaitOne wait without limit.
            var handle = Client.BeginConnect(RemoteEndPoint, null, null);
            var waitHandle = handle.AsyncWaitHandle;
            if (!waitHandle.WaitOne(ConnectTimeout, true))
            {
                // On timeout the half-made socket is closed before the TimeoutException is thrown.
                // Disconnected is raised only if an earlier Connected was never matched by a
                // Disconnect.
                Disconnect();
                throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
            }

            try
            {
                // EndConnect rethrows any connect error; the catch closes the socket and rethrows
                // the same exception.
                Client.EndConnect(handle);
                if (IsConnected)
                {
                    OnConnected(this);
                }
                else
                {
                    // A socket that ended up not connected is closed without throwing; callers
                    // such as Send detect this through IsConnected.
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
        /// 异步建立逻辑连接（基于 CancellationTokenSource + 超时控制）。
        /// </summary>
        public async Task ConnectAsync()
        {
            if (IsConnected) return;

            Client = new Socket(AddressFamily, SocketType.Dgram, ProtocolType.Udp)
            {
                SendTimeout = SendTimeout,
                ReceiveTimeout = ReceiveTimeout
            };
            Client.TryEnableDontFragment();
            // Only -1 means "no timer"; any other value arms the token to cancel after that many
            // milliseconds.
            using var cts = ConnectTimeout == -1
                ? new CancellationTokenSource()
                : new CancellationTokenSource(ConnectTimeout);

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

        /// <summary>
        /// 同步方式连接并启动后台接收线程。
        /// 接收线程仅启动一次，避免重复连接时重复开启。
        /// </summary>
        public void ConnectAndReceive()
        {
            // Connect throws on timeout or connect error, so in those cases no thread is started
            // and no claim is taken.
            Connect();
            // The claim is taken before the thread starts, so a second concurrent call cannot
            // start a second loop.
            if (IsConnected && TryBeginReceiveLoop())
            {
                try
                {
                    new Thread(ReceiveLoop) { IsBackground = true }.Start();
                }
                catch
                {
                    // If the thread cannot start, the claim is released so a later call can try
                    // again.
                    EndReceiveLoop();
                    throw;
                }
            }
        }

        /// <summary>
        /// 异步连接并启动后台接收循环。
        /// 接收循环只会启动一次，避免意外叠加多个循环。
        /// 返回的 <c>Task</c> 表示“连接请求”完成；当循环启动后，
        /// 客户端将继续在后台执行接收流程。
        /// </summary>
        public async Task ConnectAndReceiveAsync()
        {
            await ConnectAsync().ConfigureAwait(false);
            if (IsConnected && TryBeginReceiveLoop())
            {
                // The task is not awaited; ReceiveLoopAsync catches its own receive errors and
                // releases the claim in its finally block.
                _ = ReceiveLoopAsync();
            }
        }

        /// <summary>
        /// 关闭逻辑连接并释放 Socket。
        /// </summary>
        public void Disconnect()
        {
            // The non-short-circuit | makes the Exchange run even when IsConnected is true, so the
            // flag is always cleared. Both parts are read before SafeClose, because closing makes
            // IsConnected false.
            bool wasConnected = (Interlocked.Exchange(ref _connectedState, 0) == 1) | IsConnected;
            Client?.SafeClose();
            if (wasConnected)
            {
                OnDisconnected(this);
            }
        }

        /// <summary>
        /// 异步关闭逻辑连接并释放 Socket。
        /// </summary>
        public Task DisconnectAsync()
        {
            // Completes synchronously; the returned task is already finished.
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 发送一个 UDP 报文。
        /// 若尚未连接则自动尝试连接。
        /// </summary>
        public bool Send(byte[] data)
        {
            // Connect is called outside the try below, so a connect timeout or error propagates
            // out of Send instead of returning false.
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
                // The connected socket supplies the destination. Any failure, including
                // SendTimeout expiry, closes the socket and returns false, and the next Send
                // builds a new one.
                Client.Send(data, SocketFlags.None);
                // Raised inside the try, so an exception thrown by a Sent handler also disconnects
                // and makes Send return false.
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
        /// 异步发送一个 UDP 报文。
        /// </summary>
        public async Task<bool> SendAsync(byte[] data)
        {
            if (!IsConnected)
            {
                // As in Send, connect exceptions are not caught here and reach the caller.
                await ConnectAsync().ConfigureAwait(false);
            }

            if (!IsConnected)
            {
                return false;
            }

            try
            {
                await Client.SendAsync(data, SocketFlags.None).ConfigureAwait(false);
                OnSent(this, data);
                return true;
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// 在当前线程启动接收循环（阻塞）。
        /// 多次触发不会重复启动。
        /// </summary>
        public void Receive()
        {
            // Blocks the calling thread until the loop ends; returns at once if another loop
            // already holds the claim.
            if (!TryBeginReceiveLoop()) return;
            ReceiveLoop();
        }

        /// <summary>
        /// 异步触发接收循环。
        /// 循环只会启动一次；重复调用将安全返回已完成的任务。
        /// 返回的 <c>Task</c> 表示循环已经启动并保持运行。
        /// </summary>
        public Task ReceiveAsync()
        {
            // The returned task finishes when the loop exits, which happens after a receive error
            // or a disconnect.
            if (!TryBeginReceiveLoop()) return Task.CompletedTask;
            return ReceiveLoopAsync();
        }

        /// <summary>
        /// 同步接收循环实现。
        /// </summary>
        private void ReceiveLoop()
        {
            try
            {
                // Returning here still runs the finally block, so the claim is released even when
                // no receive is attempted.
                if (!IsConnected) return;

                // One buffer is reused for every datagram; CreateReceived copies each datagram out
                // before the next Receive overwrites it.
                var receiveBuffer = new byte[ReceiveBufferSize];

                while (IsConnected)
                {
                    try
                    {
                        // A finite ReceiveTimeout makes this throw after that long without data,
                        // which disconnects and ends the loop; with -1 it waits until data arrives
                        // or the socket is closed.
                        int receivedLength = Client.Receive(receiveBuffer, SocketFlags.None);
                        var received = CreateReceived(receiveBuffer, receivedLength);
                        // A zero-length datagram yields null and is skipped without raising
                        // Received.
                        if (received is null)
                        {
                            continue;
                        }

                        // An exception thrown by a Received handler lands in the catch below and
                        // also disconnects the client.
                        OnReceived(this, received);
                    }
                    catch
                    {
                        // Closing the socket from another thread makes the blocked Receive throw,
                        // so this path is also how an outside Disconnect ends the loop.
                        Disconnect();
                        break;
                    }
                }
            }
            finally
            {
                // Releasing the claim lets ConnectAndReceive start a new loop after a reconnect.
                EndReceiveLoop();
            }
        }

        /// <summary>
        /// 异步接收循环实现。
        /// 每轮接收都会复制一份数据上抛给外部，然后继续接收下一轮。
        /// </summary>
        private async Task ReceiveLoopAsync()
        {
            try
            {
                if (!IsConnected) return;

                var receiveBuffer = new byte[ReceiveBufferSize];

                while (IsConnected)
                {
                    try
                    {
                        // No token is passed, so this wait ends only when data arrives or the
                        // socket is closed.
                        int receivedLength = await Client.ReceiveAsync(receiveBuffer, SocketFlags.None).ConfigureAwait(false);
                        byte[] received = CreateReceived(receiveBuffer, receivedLength);

                        if (received is null)
                        {
                            continue;
                        }

                        OnReceived(this, received);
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

        /// <summary>
        /// 发送一条消息并阻塞等待服务端回复。
        /// 返回首个回复；若发送失败返回 <c>null</c>。
        /// </summary>
        public byte[] SendAndReceive(byte[] data)
        {
            // A failed send gives null; a connect error thrown inside Send is not caught here.
            if (!Send(data))
            {
                return null;
            }

            try
            {
                var buffer = new byte[ReceiveBufferSize];
                // Blocks up to ReceiveTimeout and takes the next datagram, which a running receive
                // loop on the same socket may consume first.
                int receivedLength = Client.Receive(buffer, SocketFlags.None);
                byte[] received = CreateReceived(buffer, receivedLength);
                // An empty reply also returns null, matching the send-failure result, and raises
                // no Received.
                if (received is not null)
                {
                    OnReceived(this, received);
                }
                return received;
            }
            catch
            {
                // Unlike Send, receive errors, including a timeout, close the socket and are
                // rethrown to the caller.
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// 发送一条消息并异步等待服务端回复。
        /// 返回首个回复；若发送失败返回 <c>null</c>。
        /// </summary>
        public async Task<byte[]> SendAndReceiveAsync(byte[] data)
        {
            if (!await SendAsync(data).ConfigureAwait(false))
            {
                return null;
            }

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // 异步接收不受 Socket.ReceiveTimeout 约束，用取消标记实现同样的超时（0 与 -1 为无限等待）。
                using var cts = ReceiveTimeout > 0 ? new CancellationTokenSource(ReceiveTimeout) : new CancellationTokenSource();
                // When the timer fires, the OperationCanceledException reaches the catch below,
                // which disconnects and rethrows it.
                int receivedLength = await Client.ReceiveAsync(receiveBuffer, SocketFlags.None, cts.Token).ConfigureAwait(false);
                byte[] received = CreateReceived(receiveBuffer, receivedLength);
                if (received is not null)
                {
                    OnReceived(this, received);
                }
                return received;
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// 由接收缓冲区复制出一份固定长度副本。
        /// 这样对外抛出的数据不会受后续循环覆盖影响。
        /// </summary>
        private static byte[] CreateReceived(byte[] buffer, int receivedLength)
        {
            // 收到空报文时跳过。
            if (receivedLength == 0)
            {
                // Zero bytes means an empty datagram; callers treat null as "nothing to report".
                return null;
            }

            // Exact-size copy: with an 8192-byte buffer and receivedLength 5, the result is a new
            // 5-byte array holding the buffer's first 5 bytes.
            byte[] received = new byte[receivedLength];
            Buffer.BlockCopy(buffer, 0, received, 0, receivedLength);
            return received;
        }

        /// <summary>释放托管/非托管资源。</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>释放入口。</summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposal only disconnects; a running loop ends on its own when its receive fails
                // on the closed socket.
                Disconnect();
            }
        }

        /// <summary>
        /// 原子声明接收循环。
        /// 用 <c>Interlocked.CompareExchange</c> 保证多次调用不会重复启动接收循环。
        /// </summary>
        private bool TryBeginReceiveLoop()
        {
            // The first caller swaps 0 for 1 and gets true; any caller arriving while the value is
            // 1 gets false and starts nothing.
            return Interlocked.CompareExchange(ref _receiveLoopState, 1, 0) == 0;
        }

        /// <summary>结束接收循环。</summary>
        private void EndReceiveLoop()
        {
            // A volatile write makes the released claim visible to the next CompareExchange on
            // another thread.
            Volatile.Write(ref _receiveLoopState, 0);
        }
    }
}
