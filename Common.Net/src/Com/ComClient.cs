/*
 * Wraps a serial port: Open builds a fresh SerialPort from the current settings each time. The
 * write and read calls open the port on demand and close it when an I/O error occurs. Opened,
 * Closed, Writed and Readed fire on those transitions and transfers. Continuous reading runs as a
 * loop on a background thread, on a task, or on the caller's thread, and _readLoopState keeps it
 * to one loop at a time. Each loop pass delivers one aggregated chunk of the bytes that had
 * arrived.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Common.Net.Extensions;

namespace Common.Net.Com
{
    public class ComClient : IDisposable
    {
        #region Delegates

        public delegate void OpenedHandler(ComClient client);
        public delegate void ClosedHandler(ComClient client);
        public delegate void WritedHandler(ComClient client, byte[] data);
        public delegate void ReadedHandler(ComClient client, byte[] data);

        #endregion

        #region Events

        public event OpenedHandler Opened;
        public event ClosedHandler Closed;
        public event WritedHandler Writed;
        public event ReadedHandler Readed;

        internal void OnOpened(ComClient client) => Opened?.Invoke(client);
        internal void OnClosed(ComClient client) => Closed?.Invoke(client);
        internal void OnWrited(ComClient client, byte[] data) => Writed?.Invoke(client, data);
        internal void OnReaded(ComClient client, byte[] data) => Readed?.Invoke(client, data);

        #endregion

        #region Properties

        public Guid Id { get; } = Guid.NewGuid();
        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        /// <summary>
        /// SafeClose disposes the port, so reading IsOpen on the disposed port is treated as closed
        /// instead of throwing.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                try
                {
                    return (Client?.IsOpen) == true;
                }
                catch (System.ObjectDisposedException)
                {
                    return false;
                }
            }
        }
        public StopBits StopBits { get; set; } = StopBits.One;
        public Parity Parity { get; set; } = Parity.None;
        public int WriteTimeout { get; set; } = -1;   // ms
        public int ReadTimeout { get; set; } = -1;    // ms
        /// <summary>
        /// The size of the buffer handed to each blocking read in the read loops and in
        /// WriteAndRead; a chunk can still exceed it, because ReadAvailable keeps draining into a
        /// MemoryStream.
        /// </summary>
        public int ReadBufferSize
        {
            get => _readBufferSize;
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "ReadBufferSize must be positive.");

                _readBufferSize = value;
            }
        }
        public SerialPort Client { get; set; }

        #endregion

        #region Open / Close

        /// <summary>
        /// 0 means no read loop is running and 1 means one is; it changes only through
        /// TryBeginReadLoop and EndReadLoop.
        /// </summary>
        private int _readBufferSize = 8 * 1024;
        private int _readLoopState;

        public void Open()
        {
            if (IsOpen)
                return;

            try
            {
                // The earlier port instance is discarded, so property changes made since the last
                // Open take effect only here, when the new SerialPort copies them.
                Client?.SafeClose();
            }
            catch { }

            Client = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits)
            {
                ReadTimeout = ReadTimeout,
                WriteTimeout = WriteTimeout,
                DtrEnable = false,
                RtsEnable = false,
            };

            // If opening fails, the new port is disposed and the exception reaches the caller, and
            // Client keeps referring to that closed instance.
            try
            {
                Client.Open();
            }
            catch
            {
                Client.SafeClose();
                throw;
            }

            if (IsOpen)
                OnOpened(this);
        }

        /// <summary>
        /// Runs synchronously; the returned task is already complete.
        /// </summary>
        public Task OpenAsync()
        {
            Open();
            return Task.CompletedTask;
        }

        public void OpenAndRead()
        {
            Open();
            // Only the caller that wins TryBeginReadLoop starts a thread. If Thread.Start throws,
            // the flag is reset so a later attempt can start a loop.
            if (IsOpen && TryBeginReadLoop())
            {
                try
                {
                    var thread = new Thread(ReadLoop) { IsBackground = true };
                    thread.Start();
                }
                catch
                {
                    EndReadLoop();
                    throw;
                }
            }
        }

        public async Task OpenAndReadAsync()
        {
            await OpenAsync().ConfigureAwait(false);
            if (IsOpen && TryBeginReadLoop())
            {
                // The loop task is not awaited, so this returns once the port is open; the loop
                // catches its own I/O errors.
                _ = ReadLoopAsync();
            }
        }

        public void Close()
        {
            // Captured before closing, so Closed fires only on an open-to-closed transition and
            // repeated calls raise nothing.
            bool wasOpen = IsOpen;
            Client?.SafeClose();

            if (wasOpen)
                OnClosed(this);
        }

        public Task CloseAsync()
        {
            Close();
            return Task.CompletedTask;
        }

        #endregion

        #region Write / Read

        /// <summary>
        /// Opens on demand, and an exception from Open propagates out of this call. Once open, a
        /// write failure closes the port and returns false instead of throwing.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (!IsOpen)
                Open();

            if (!IsOpen)
                return false;

            try
            {
                Client.BaseStream.Write(data, 0, data.Length);
                OnWrited(this, data);
                return true;
            }
            catch
            {
                Close();
                return false;
            }
        }

        public async Task<bool> WriteAsync(byte[] data)
        {
            if (!IsOpen)
                await OpenAsync().ConfigureAwait(false);

            if (!IsOpen)
                return false;

            try
            {
                await Client.BaseStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                OnWrited(this, data);
                return true;
            }
            catch
            {
                await CloseAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Runs the loop on the calling thread and blocks until the port closes or a read fails. It
        /// returns at once if another loop is already running.
        /// </summary>
        public void Read()
        {
            // 尝试进入读循环（防止重复启动）
            if (!TryBeginReadLoop())
                return;

            ReadLoop();
        }

        public Task ReadAsync()
        {
            if (!TryBeginReadLoop())
                return Task.CompletedTask;

            return ReadLoopAsync();
        }

        /// <summary>
        /// Any exception, including a read timeout when ReadTimeout is not -1, closes the port and
        /// ends the loop. The finally block clears the flag so a later Read or OpenAndRead can
        /// start a new loop.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                if (!IsOpen)
                    return;

                // One buffer is reused for every pass; that is safe because ReadAvailable returns
                // a copy and never the buffer itself.
                var readBuffer = new byte[ReadBufferSize];
                while (IsOpen)
                {
                    try
                    {
                        var aggregated = ReadAvailable(readBuffer);
                        // A zero-length read yields null, and no event is raised for it.
                        if (aggregated == null)
                            continue;

                        OnReaded(this, aggregated);
                    }
                    catch
                    {
                        Close();
                        return;
                    }
                }
            }
            finally
            {
                EndReadLoop();
            }
        }

        private async Task ReadLoopAsync()
        {
            try
            {
                if (!IsOpen)
                    return;

                var readBuffer = new byte[ReadBufferSize];
                while (IsOpen)
                {
                    try
                    {
                        var aggregated = await ReadAvailableAsync(readBuffer).ConfigureAwait(false);
                        if (aggregated == null)
                            continue;

                        OnReaded(this, aggregated);
                    }
                    catch
                    {
                        Close();
                        return;
                    }
                }
            }
            finally
            {
                EndReadLoop();
            }
        }

        /// <summary>
        /// Returns null if the port cannot be opened or a read fails, which also closes the port.
        /// It returns an empty array when no bytes arrive, and otherwise up to length bytes.
        /// </summary>
        public byte[] Read(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length), "length must be non-negative.");

            if (length == 0)
                return Array.Empty<byte>();

            if (!IsOpen)
                Open();

            if (!IsOpen)
                return null;

            var buffer = new byte[length];
            try
            {
                int offset = 0;
                // Loops because one stream read may return fewer bytes than asked. For example,
                // with length 10, reads of 4 and then 6 fill the buffer.
                while (offset < length && IsOpen)
                {
                    int r = Client.BaseStream.Read(buffer, offset, Math.Min(buffer.Length - offset, length - offset));
                    if (r <= 0)
                        break;
                    offset += r;
                }

                if (offset == 0)
                    return Array.Empty<byte>();

                // For example, with length 10, if the stream returns 0 after 4 bytes, a 4-byte
                // copy is returned; a full read returns the buffer itself.
                var result = offset == buffer.Length ? buffer : buffer.AsSpan(0, offset).ToArray();
                OnReaded(this, result);
                return result;
            }
            catch
            {
                Close();
                return null;
            }
        }

        public async Task<byte[]> ReadAsync(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length), "length must be non-negative.");

            if (length == 0)
                return Array.Empty<byte>();

            if (!IsOpen)
                await OpenAsync().ConfigureAwait(false);

            if (!IsOpen)
                return null;

            var buffer = new byte[length];
            try
            {
                int offset = 0;
                while (offset < length && IsOpen)
                {
                    int r = await Client.BaseStream.ReadAsync(buffer, offset, Math.Min(buffer.Length - offset, length - offset)).ConfigureAwait(false);
                    if (r <= 0)
                        break;
                    offset += r;
                }

                if (offset == 0)
                    return Array.Empty<byte>();

                var result = offset == buffer.Length ? buffer : buffer.AsSpan(0, offset).ToArray();
                OnReaded(this, result);
                return result;
            }
            catch
            {
                await CloseAsync().ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// Performs a single aggregated read after the write, so it returns whatever has arrived by
        /// then. Unlike Write, a read failure closes the port and rethrows.
        /// </summary>
        public byte[] WriteAndRead(byte[] data)
        {
            if (!Write(data))
                return null;

            try
            {
                var buffer = new byte[ReadBufferSize];
                var result = ReadAvailable(buffer);
                if (result == null)
                    return Array.Empty<byte>();

                OnReaded(this, result);
                return result;
            }
            catch
            {
                Close();
                throw;
            }
        }

        public async Task<byte[]> WriteAndReadAsync(byte[] data)
        {
            if (!await WriteAsync(data).ConfigureAwait(false))
                return null;

            try
            {
                var buffer = new byte[ReadBufferSize];
                var result = await ReadAvailableAsync(buffer).ConfigureAwait(false);
                if (result == null)
                    return Array.Empty<byte>();

                OnReaded(this, result);
                return result;
            }
            catch
            {
                await CloseAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// The first read blocks until at least one byte arrives (or ReadTimeout expires), then the
        /// bytes already queued in the driver are drained into one result. For example, a first
        /// read of 100 bytes with BytesToRead at 50 gives a 150-byte stream, and the result is 150
        /// bytes.
        /// </summary>
        private byte[] ReadAvailable(byte[] buffer)
        {
            int bytesRead = Client.BaseStream.Read(buffer, 0, buffer.Length);
            if (bytesRead <= 0)
                return null;

            if (Client.BytesToRead == 0)
                return CopyRead(buffer, bytesRead);

            using var stream = new MemoryStream(bytesRead + Client.BytesToRead);
            stream.Write(buffer, 0, bytesRead);

            while (Client.BytesToRead > 0)
            {
                bytesRead = Client.BaseStream.Read(buffer, 0, buffer.Length);
                if (bytesRead <= 0)
                    break;

                stream.Write(buffer, 0, bytesRead);
            }

            // Returns a new array each time, so callers may keep the result while the buffer is
            // reused.
            return stream.Length == 0 ? null : stream.ToArray();
        }

        /// <summary>
        /// The asynchronous counterpart of ReadAvailable, with the same draining and the same null
        /// result on a zero-length first read.
        /// </summary>
        private async Task<byte[]> ReadAvailableAsync(byte[] buffer)
        {
            int bytesRead = await Client.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            if (bytesRead <= 0)
                return null;

            if (Client.BytesToRead == 0)
                return CopyRead(buffer, bytesRead);

            using var stream = new MemoryStream(bytesRead + Client.BytesToRead);
            await stream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);

            while (Client.BytesToRead > 0)
            {
                bytesRead = await Client.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (bytesRead <= 0)
                    break;

                await stream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);
            }

            return stream.Length == 0 ? null : stream.ToArray();
        }

        private static byte[] CopyRead(byte[] buffer, int bytesRead)
        {
            var copy = new byte[bytesRead];
            Buffer.BlockCopy(buffer, 0, copy, 0, bytesRead);
            return copy;
        }

        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposal only closes the port; SafeClose already disposes the underlying SerialPort.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
        #endregion

        /// <summary>
        /// Atomically moves the flag from 0 to 1, so exactly one concurrent caller gets true.
        /// </summary>
        private bool TryBeginReadLoop()
        {
            return Interlocked.CompareExchange(ref _readLoopState, 1, 0) == 0;
        }

        private void EndReadLoop()
        {
            Volatile.Write(ref _readLoopState, 0);
        }
    }
}
