/*
 * Binds one datagram socket to LocalEndPoint and exchanges datagrams with any peer, reporting each
 * sender's address with the data. Start builds a new socket whenever IsRunning is false and raises
 * Started; Stop clears IsRunning before closing the socket, so a blocked receive loop treats the
 * resulting error as its signal to exit. Send methods start the server on demand and report a
 * failed send as false without stopping it, while SendAndReceive stops the server when its receive
 * fails. _receiveLoopState lets one receive loop run at a time, and unlike the client's loop it
 * keeps receiving after errors while IsRunning stays true.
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
    /// UDP 服务端（无连接协议）。
    /// 该类只关心绑定本地端口、接收与发送，不维护逻辑连接。
    /// 当你需要“首次接收者地址”逻辑时，可以在外部捕获 remote 端点。
    /// </summary>
    public class UdpServer : IDisposable
    {
        /// <summary>构造函数。</summary>
        public UdpServer() { }

        /// <summary>服务启动事件委托。</summary>
        public delegate void StartedHandler(UdpServer server);
        /// <summary>服务停止事件委托。</summary>
        public delegate void StoppedHandler(UdpServer server);
        /// <summary>收到数据事件委托。</summary>
        public delegate void ReceivedHandler(UdpServer server, byte[] data, EndPoint point);
        /// <summary>发送数据事件委托。</summary>
        public delegate void SentHandler(UdpServer server, byte[] data, EndPoint point);

        /// <summary>服务实例唯一 Id。</summary>
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>本地监听端点。</summary>
        public EndPoint LocalEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 9002);
        /// <summary>默认发送目标端点（当未显式指定 remote 时使用）。</summary>
        public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 9003);
        /// <summary>发送超时（毫秒）。-1 表示无限等待。</summary>
        public int SendTimeout { get; set; } = -1;
        /// <summary>接收超时（毫秒）。-1 表示无限等待。</summary>
        public int ReceiveTimeout { get; set; } = -1;
        /// <summary>
        /// Each loop and each SendAndReceive allocates its buffer from this value at the time it
        /// starts.
        /// </summary>
        private int _receiveBufferSize = 8192;
        /// <summary>接收缓冲区大小，必须大于 0。</summary>
        public int ReceiveBufferSize
        {
            get => _receiveBufferSize;
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
                _receiveBufferSize = value;
            }
        }

        /// <summary>
        /// volatile because Stop writes it on one thread while a receive loop polls it on another;
        /// the loop condition must see the change.
        /// </summary>
        private volatile bool _isRunning;

        /// <summary>服务是否处于运行状态。</summary>
        public bool IsRunning
        {
            get => _isRunning;
            set => _isRunning = value;
        }

        /// <summary>底层 UDP Socket。</summary>
        public Socket Server { get; set; }

        /// <summary>服务启动时触发。</summary>
        public event StartedHandler Started;
        /// <summary>服务停止时触发。</summary>
        public event StoppedHandler Stopped;
        /// <summary>发送成功时触发。</summary>
        public event SentHandler Sent;
        /// <summary>收到数据时触发（附带来源端点）。</summary>
        public event ReceivedHandler Received;

        internal void OnStarted(UdpServer server) => Started?.Invoke(server);
        internal void OnStopped(UdpServer server) => Stopped?.Invoke(server);
        internal void OnSent(UdpServer server, byte[] data, EndPoint point) => Sent?.Invoke(server, data, point);
        internal void OnReceived(UdpServer server, byte[] data, EndPoint point) => Received?.Invoke(server, data, point);

        private int _receiveLoopState; // 0 = 当前无接收循环，1 = 已有一个接收循环

        /// <summary>
        /// 启动 UDP 服务并绑定本地端点。
        /// </summary>
        public void Start()
        {
            // Calling Start on a running server leaves its socket untouched.
            if (IsRunning) return;

            // A socket left from an earlier run is closed before it is replaced.
            Server?.SafeClose();

            // The address family follows LocalEndPoint, so an IPv6 local endpoint gives an IPv6
            // socket.
            Server = new Socket(LocalEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
            {
                SendTimeout = SendTimeout,
                ReceiveTimeout = ReceiveTimeout
            };
            Server.TryEnableDontFragment();

            try
            {
                // Bind fails when the endpoint cannot be taken; the catch closes the socket and
                // rethrows, leaving IsRunning false and Started unraised.
                Server.Bind(LocalEndPoint);
                // IsRunning is set before Started, so handlers already see a running server.
                IsRunning = true;
                OnStarted(this);
            }
            catch
            {
                Server.SafeClose();
                throw;
            }
        }

        /// <summary>
        /// 异步启动 UDP 服务并绑定本地端点。
        /// </summary>
        public Task StartAsync()
        {
            // Completes synchronously; the returned task is already finished.
            Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 启动服务并自动开启接收循环。
        /// 接收循环仅允许启动一次。
        /// </summary>
        public void StartAndReceive()
        {
            Start();
            // The claim is taken before the thread starts, so concurrent calls start at most one
            // loop.
            if (IsRunning && TryBeginReceiveLoop())
            {
                try
                {
                    new Thread(ReceiveLoop) { IsBackground = true }.Start();
                }
                catch
                {
                    // If the thread cannot start, the claim is released so a later call can retry.
                    EndReceiveLoop();
                    throw;
                }
            }
        }

        /// <summary>
        /// 异步启动服务并开启后台接收循环。
        /// 返回的任务表示“启动请求”已经完成。
        /// 循环启动后会保持运行，直到调用停止方法或出现异常。
        /// </summary>
        public async Task StartAndReceiveAsync()
        {
            await StartAsync().ConfigureAwait(false);
            if (IsRunning && TryBeginReceiveLoop())
            {
                // Not awaited; the loop catches its own errors and releases the claim in its
                // finally block.
                _ = ReceiveLoopAsync();
            }
        }

        /// <summary>停止 UDP 服务并关闭本地 Socket。</summary>
        public void Stop()
        {
            // Read before clearing, so Stopped is raised once per running period while repeated
            // Stop calls still close any socket.
            bool wasRunning = IsRunning;
            // Cleared before the socket is closed, so the loop's catch sees false and breaks
            // instead of retrying on a closed socket.
            IsRunning = false;
            Server?.SafeClose();
            if (wasRunning)
            {
                OnStopped(this);
            }
        }

        /// <summary>
        /// 异步停止 UDP 服务并关闭本地 Socket。
        /// </summary>
        public Task StopAsync()
        {
            Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 向指定目标端点发送 UDP 数据。
        /// </summary>
        /// <param name="data">要发送的载荷。</param>
        /// <param name="remote">目标地址端点。</param>
        /// <returns>发送是否成功。</returns>
        public bool Send(byte[] data, EndPoint remote)
        {
            // Start is called outside the try below, so a bind failure propagates out of Send.
            if (!IsRunning)
            {
                Start();
            }

            if (!IsRunning)
            {
                return false;
            }

            try
            {
                // Each call names its destination; the socket is not connected, so one server can
                // reply to many peers.
                Server.SendTo(data, SocketFlags.None, remote);
                // Inside the try, so an exception from a Sent handler also makes Send return
                // false.
                OnSent(this, data, remote);
                return true;
            }
            catch
            {
                // 单次发送失败只影响这个目标，服务与其他来源的接收照常进行。
                return false;
            }
        }

        /// <summary>
        /// 使用 RemoteEndPoint 作为默认目标地址发送。
        /// </summary>
        public bool Send(byte[] data) => Send(data, RemoteEndPoint);

        /// <summary>
        /// 异步向指定目标端点发送 UDP 数据。
        /// </summary>
        public async Task<bool> SendAsync(byte[] data, EndPoint remote)
        {
            if (!IsRunning)
            {
                // As in Send, start exceptions are not caught here and reach the caller.
                await StartAsync().ConfigureAwait(false);
            }

            if (!IsRunning)
            {
                return false;
            }

            try
            {
                await Server.SendToAsync(data, SocketFlags.None, remote).ConfigureAwait(false);
                OnSent(this, data, remote);
                return true;
            }
            catch
            {
                // 单次发送失败只影响这个目标，服务与其他来源的接收照常进行。
                return false;
            }
        }

        /// <summary>
        /// 使用 RemoteEndPoint 作为默认目标地址异步发送。
        /// </summary>
        public async Task<bool> SendAsync(byte[] data) => await SendAsync(data, RemoteEndPoint).ConfigureAwait(false);

        /// <summary>
        /// 在当前线程启动接收循环（阻塞）。
        /// 重复调用不会重复启动同一循环。
        /// </summary>
        public void Receive()
        {
            // Blocks the calling thread until the loop ends; returns at once if a loop already
            // holds the claim.
            if (!TryBeginReceiveLoop()) return;
            ReceiveLoop();
        }

        /// <summary>
        /// 异步启动接收循环。
        /// 重复调用会安全返回已完成任务。
        /// 返回的任务表示循环已经启动并持续接收数据。
        /// </summary>
        public Task ReceiveAsync()
        {
            if (!TryBeginReceiveLoop()) return Task.CompletedTask;
            // The returned task finishes only when the loop exits after Stop.
            return ReceiveLoopAsync();
        }

        /// <summary>
        /// 同步 UDP 接收实现。
        /// </summary>
        private void ReceiveLoop()
        {
            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];

                while (IsRunning)
                {
                    // Created fresh each round because ReceiveFrom replaces it through ref with
                    // the sender's address.
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        // 记录 remote 是为了上报数据来源。
                        int receivedLength = Server.ReceiveFrom(receiveBuffer, SocketFlags.None, ref remote);
                        var received = CreateReceived(receiveBuffer, receivedLength);
                        if (received is null)
                        {
                            // Zero-length datagrams are skipped without raising Received.
                            continue;
                        }

                        // An exception from a Received handler is caught below and, while the
                        // server is running, the loop simply continues.
                        OnReceived(this, received, remote);
                    }
                    catch
                    {
                        // While running, errors are swallowed and ReceiveFrom is tried again, so a
                        // finite ReceiveTimeout just repeats the wait; after Stop the loop exits.
                        if (!IsRunning) break;
                    }
                }
            }
            finally
            {
                EndReceiveLoop();
            }
        }

        /// <summary>
        /// 异步 UDP 接收实现。
        /// </summary>
        private async Task ReceiveLoopAsync()
        {
            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];

                while (IsRunning)
                {
                    try
                    {
                        // The endpoint passed in only serves as a template; the actual sender
                        // comes back in result.RemoteEndPoint.
                        var result = await Server.ReceiveFromAsync(receiveBuffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0)).ConfigureAwait(false);
                        var received = CreateReceived(receiveBuffer, result.ReceivedBytes);
                        if (received is null)
                        {
                            continue;
                        }

                        OnReceived(this, received, result.RemoteEndPoint);
                    }
                    catch
                    {
                        if (!IsRunning) break;
                    }
                }
            }
            finally
            {
                // Releasing the claim lets StartAndReceive begin a new loop after a restart.
                EndReceiveLoop();
            }
        }

        /// <summary>
        /// 向目标地址发送请求，并阻塞等待一个 UDP 响应。
        /// </summary>
        public byte[] SendAndReceive(byte[] data, EndPoint remote)
        {
            // A failed send returns null; a start failure inside Send is not caught here.
            if (!Send(data, remote))
            {
                return null;
            }

            EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

            try
            {
                var buffer = new byte[ReceiveBufferSize];
                // Takes the next datagram from any peer, not necessarily remote, and
                // remoteEndPoint reports who actually sent it. A running receive loop may take the
                // reply first.
                int receivedLength = Server.ReceiveFrom(buffer, SocketFlags.None, ref remoteEndPoint);
                var received = CreateReceived(buffer, receivedLength);

                if (received is not null)
                {
                    OnReceived(this, received, remoteEndPoint);
                }

                return received;
            }
            catch
            {
                // Any receive failure, including ReceiveTimeout expiry, stops the whole server,
                // raises Stopped and rethrows.
                Stop();
                throw;
            }
        }

        /// <summary>
        /// 使用 RemoteEndPoint 作为默认目标地址发送并等待响应。
        /// </summary>
        public byte[] SendAndReceive(byte[] data) => SendAndReceive(data, RemoteEndPoint);

        /// <summary>
        /// 向目标地址发送请求，并异步等待一个 UDP 响应。
        /// </summary>
        public async Task<byte[]> SendAndReceiveAsync(byte[] data, EndPoint remote)
        {
            if (!await SendAsync(data, remote).ConfigureAwait(false))
            {
                return null;
            }

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // 异步接收不受 Socket.ReceiveTimeout 约束，用取消标记实现同样的超时（0 与 -1 为无限等待）。
                using var cts = ReceiveTimeout > 0 ? new CancellationTokenSource(ReceiveTimeout) : new CancellationTokenSource();
                // When the timer fires, the cancellation reaches the catch below, which stops the
                // server and rethrows.
                var result = await Server.ReceiveFromAsync(receiveBuffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cts.Token).ConfigureAwait(false);
                var received = CreateReceived(receiveBuffer, result.ReceivedBytes);

                if (received is not null)
                {
                    OnReceived(this, received, result.RemoteEndPoint);
                }

                return received;
            }
            catch
            {
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// 使用 RemoteEndPoint 作为默认目标地址异步发送并等待响应。
        /// </summary>
        public async Task<byte[]> SendAndReceiveAsync(byte[] data) => await SendAndReceiveAsync(data, RemoteEndPoint);

        /// <summary>
        /// 从接收缓冲区生成完整报文副本。
        /// </summary>
        private static byte[] CreateReceived(byte[] buffer, int receivedLength)
        {
            // Zero bytes means an empty datagram, reported as null so callers skip it.
            if (receivedLength == 0)
            {
                return null;
            }

            // Exact-size copy, so the array passed to handlers is not overwritten by the next
            // receive into the shared buffer.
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
                // Disposal only stops; a running loop exits when its receive fails and it sees
                // IsRunning false.
                Stop();
            }
        }

        /// <summary>
        /// 原子标记接收循环是否可启动。
        /// 通过 Interlocked 保证不会并发创建多个接收循环。
        /// </summary>
        private bool TryBeginReceiveLoop()
        {
            // First caller swaps 0 for 1 and gets true; later callers get false while a loop holds
            // the claim.
            return Interlocked.CompareExchange(ref _receiveLoopState, 1, 0) == 0;
        }

        /// <summary>结束接收循环。</summary>
        private void EndReceiveLoop()
        {
            // A volatile write makes the released claim visible to a later CompareExchange on
            // another thread.
            Volatile.Write(ref _receiveLoopState, 0);
        }
    }
}
