/*
 * Splits an incoming byte stream into frames incrementally: Parse appends bytes to a linear
 * buffer, extracts each complete frame, and keeps the unconsumed tail for the next call. Frame
 * ends come from the fixed lengths when any are given, with the end flag then only checked at the
 * expected spot; otherwise from the end flag; and with only a start flag, the next start flag ends
 * a frame. _offset marks the first unconsumed byte and _length the end of valid data.
 * EnsureCapacityForAppend and CompactIfNeeded slide pending bytes to the front, grow by doubling
 * and shrink back to the initial size. State carries over between calls, so one instance serves
 * one stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Net.Utility
{
    /// <summary>
    /// 基于“起始标志 + 可选结束标志 + 可选固定长度集合”协议的通用拆包器。
    /// 设计目标：适配 TCP 粘包/半包与 UDP 原文桥接两种场景。
    /// 处理规则：
    /// 1) 支持固定长度；
    /// 2) 支持起始标志+结束标志；
    /// 3) 固定长度可与结束标志叠加（同时尝试）；
    /// 4) 输出“完整包原文 byte[]”。
    /// </summary>
    public sealed class Packet
    {
        /// <summary>报文起始标志。</summary>
        private readonly ReadOnlyMemory<byte> _startFlag;

        /// <summary>报文结束标志。</summary>
        private readonly ReadOnlyMemory<byte> _endFlag;

        /// <summary>固定长度集合（可空）：按降序优先尝试匹配。</summary>
        private readonly int[] _validLengths;

        /// <summary>环形外的线性缓冲区初始容量。</summary>
        private readonly int _initialBufferSize;

        /// <summary>最大有效包长度。</summary>
        private readonly int _maxPacketSize;

        /// <summary>
        /// Largest and smallest fixed lengths, taken from the ends of the descending array; both 0
        /// when no lengths are given.
        /// </summary>
        private readonly int _maxValidLength;
        private readonly int _minValidLength;

        /// <summary>累积缓冲区。</summary>
        private byte[] _buffer;

        /// <summary>缓冲区中有效数据长度。</summary>
        private int _length;

        /// <summary>下一轮拆包读取起点。</summary>
        private int _offset;

        /// <summary>
        /// 初始化拆包器。
        /// </summary>
        /// <param name="startFlag">起始标志，可为空。</param>
        /// <param name="endFlag">结束标志，可为空。</param>
        /// <param name="validLengths">固定长度集合，可为空。</param>
        /// <param name="maxPacketSize">最大允许包长度（防止畸形流长时间占用缓冲）。</param>
        /// <param name="initBufferSize">初始缓冲区容量，用于降低频繁扩容。</param>
        /// <exception cref="ArgumentException">参数不合法时抛出。</exception>
        public Packet(
            byte[] startFlag = null,
            byte[] endFlag = null,
            int[] validLengths = null,
            int maxPacketSize = 65536,
            int initBufferSize = 8 * 1024)
        {
            // A null flag becomes empty, which every later check treats as "no flag".
            _startFlag = startFlag ?? Array.Empty<byte>();
            _endFlag = endFlag ?? Array.Empty<byte>();

            // Duplicates removed and longest first, so {8, 16, 8} becomes {16, 8} and a 16-byte
            // frame is preferred over an 8-byte one.
            _validLengths = (validLengths ?? Array.Empty<int>())
                .Distinct()
                .OrderByDescending(x => x)
                .ToArray();

            _maxValidLength = _validLengths.Length > 0 ? _validLengths[0] : 0;
            _minValidLength = _validLengths.Length > 0 ? _validLengths[^1] : 0;

            _maxPacketSize = maxPacketSize;
            // Math.Max only keeps the allocation legal; a non-positive initBufferSize is still
            // rejected below.
            _initialBufferSize = Math.Max(initBufferSize, 1);
            _buffer = new byte[_initialBufferSize];

            #region 参数校验

            // At least one rule is required, otherwise no frame boundary could ever be found.
            if (_startFlag.IsEmpty && _endFlag.IsEmpty && _validLengths.Length == 0)
                throw new ArgumentException("必须至少提供起始标志、结束标志或有效长度之一。");

            if (_maxPacketSize <= 0)
                throw new ArgumentException("maxPacketSize 必须大于零。", nameof(maxPacketSize));

            if (initBufferSize <= 0)
                throw new ArgumentException("initBufferSize 必须大于零。", nameof(initBufferSize));

            // Every length must be 1.._maxPacketSize, so a matched fixed-length frame never
            // exceeds the size limit.
            if (_validLengths.Any(l => l <= 0 || l > _maxPacketSize))
                throw new ArgumentException("validLengths 集合项必须大于零且小于等于 _maxPacketSize。", nameof(validLengths));
            #endregion
        }

        /// <summary>
        /// 解析新接收到的数据片段，返回本次新拆出的完整包。
        /// </summary>
        /// <param name="data">本次接收到的数据（可来自 TCP 流片段或一个 UDP 包）。</param>
        /// <returns>新拆出的完整包列表；若当前数据不足则返回空列表。</returns>
        public List<byte[]> Parse(ReadOnlySpan<byte> data)
        {
            if (data.IsEmpty)
            {
                // Empty input changes no state and yields no frames.
                return new List<byte[]>();
            }

            var packets = new List<byte[]>();
            while (!data.IsEmpty)
            {
                // Input is appended and scanned in pieces of at most _maxPacketSize: 150000 bytes
                // with the default 65536 are handled as 65536, 65536 and 18928, extracting after
                // each piece.
                int chunkSize = Math.Min(data.Length, _maxPacketSize);
                ReadOnlySpan<byte> current = data.Slice(0, chunkSize);

                AppendChunk(current);
                List<byte[]> parsed = ExtractPackets();
                if (parsed.Count > 0)
                {
                    packets.AddRange(parsed);
                }

                data = data.Slice(chunkSize);
            }

            return packets;
        }

        /// <summary>
        /// 输出当前未解析完成的尾部数据（已拆出部分会被移除）。
        /// 适用于连接关闭前做残留数据导出/诊断。
        /// </summary>
        /// <returns>未解析尾部字节；若无残留返回空数组。</returns>
        public byte[] Flush()
        {
            // Returns the unconsumed bytes as a copy and then resets, so the parser starts empty
            // afterwards.
            if (_offset >= _length)
            {
                Reset();
                return Array.Empty<byte>();
            }

            int rem = _length - _offset;
            var result = new byte[rem];
            _buffer.AsSpan(_offset, rem).CopyTo(result);
            Reset();
            return result;
        }

        /// <summary>
        /// 清空缓冲区与读取位移。
        /// 清空后过大的缓冲会回收到初始容量，避免长时间占用大块内存。
        /// </summary>
        public void Reset()
        {
            _length = 0;
            _offset = 0;

            // Memory beyond the initial size is released once the parser is empty.
            if (_buffer.Length > _initialBufferSize)
            {
                _buffer = new byte[_initialBufferSize];
            }
        }

        /// <summary>
        /// 将接收数据追加到内部缓冲区。
        /// </summary>
        /// <param name="data">当前接收到的数据。</param>
        /// <remarks>
        /// 线性缓冲追加逻辑（读位移之后追加）：
        /// 1) 若剩余数据远大于最大包长度，直接保留可能包头之后的窗口，避免长时间积压；
        /// 2) 当 offset 过大时压缩，回收已处理区间；
        /// 3) 必要时扩容（倍增）。
        /// </remarks>
        private void AppendChunk(ReadOnlySpan<byte> data)
        {
            // Must run before the copy, since it may slide or reallocate the buffer and change
            // _length.
            EnsureCapacityForAppend(data.Length);
            data.CopyTo(_buffer.AsSpan(_length));
            _length += data.Length;
        }

        /// <summary>
        /// 确保缓冲区有足够容量写入 <paramref name="extra"/> 字节。
        /// 当缓冲开始位移较大时会先压缩，再必要时扩容。
        /// </summary>
        private void EnsureCapacityForAppend(int extra)
        {
            // When pending bytes plus the new ones fit, consumed bytes are dropped by sliding
            // pending data to index 0.
            int remaining = _length - _offset;
            if (_offset > 0 && remaining + extra <= _buffer.Length)
            {
                if (remaining > 0)
                {
                    _buffer.AsSpan(_offset, remaining).CopyTo(_buffer);
                }
                _length = remaining;
                _offset = 0;
            }

            // If sliding was skipped because the data would not fit, it is still done here so
            // growth below starts at index 0.
            if (_offset > 0)
            {
                // 先压缩
                if (remaining > 0)
                {
                    _buffer.AsSpan(_offset, remaining).CopyTo(_buffer);
                }
                _length = remaining;
                _offset = 0;
            }

            // A frame that the new bytes could complete must start in the last _maxPacketSize − 1
            // pending bytes, so older bytes are dropped: with max 100 and 130 pending, the last 99
            // are kept, starting at 31.
            if (remaining >= _maxPacketSize)
            {
                int keep = Math.Max(_maxPacketSize - 1, 0);
                // keep is 0 only when _maxPacketSize is 1; then everything pending is discarded.
                if (keep == 0)
                {
                    Reset();
                    remaining = 0;
                }
                else
                {
                    int start = remaining - keep;
                    _buffer.AsSpan(start, keep).CopyTo(_buffer);
                    _length = keep;
                    remaining = keep;
                }
            }

            int required = remaining + extra;
            if (required <= _buffer.Length)
            {
                return;
            }

            // Doubles until it fits: 8192 with 20000 required becomes 16384, then 32768. checked
            // throws OverflowException instead of wrapping past int range.
            int newSize = _buffer.Length;
            while (newSize < required)
            {
                newSize = checked(newSize * 2);
            }

            var newBuffer = new byte[newSize];
            remaining = _length - _offset;
            if (remaining > 0)
            {
                _buffer.AsSpan(_offset, remaining).CopyTo(newBuffer);
            }

            _buffer = newBuffer;
            _length = remaining;
            _offset = 0;
        }

        /// <summary>
        /// 扫描内部缓冲区并提取所有可完整解析的数据包。
        /// 线性缓冲拆包逻辑如下：
        /// 1) 从当前读偏移 offset 起始；
        /// 2) 若存在起始标志：先定位头部，再从头部后开始找结束标志或固定长度校验；
        /// 3) 若不存在起始标志：从 offset 起始直接找结束标志，再通过固定长度校验；
        /// 4) 存在固定长度时按降序匹配，若同时有结束标志则校验其位置；
        /// 5) 只推进已消费的位移，不做整块复制。
        /// </summary>
        private List<byte[]> ExtractPackets()
        {
            var result = new List<byte[]>();
            ReadOnlySpan<byte> buffer = _buffer.AsSpan(0, _length);
            // A local cursor walks the buffer; _offset is updated once at the end, so a frame left
            // incomplete keeps its bytes.
            int cursor = _offset;

            while (cursor < _length)
            {
                ReadOnlySpan<byte> view = buffer.Slice(cursor);

                if (!TryFindPacketStart(view, out int startRelative))
                {
                    // A start flag may be split across chunks, so its last Length − 1 bytes stay:
                    // with a 2-byte flag and 10 bytes in view, the cursor moves 9 and keeps 1.
                    int tail = Math.Max(0, _startFlag.Length - 1);
                    int keep = Math.Max(0, view.Length - tail);
                    cursor += keep;
                    break;
                }

                int startAbs = cursor + startRelative;
                int contentAbs = startAbs + _startFlag.Length;
                if (contentAbs > _length)
                {
                    cursor = startAbs;
                    break;
                }

                ReadOnlySpan<byte> content = buffer.Slice(contentAbs);
                // The end search sees only the bytes after the start flag.
                if (TryFindPacketEnd(content, startAbs, _length, out int endAbs))
                {
                    int packetRawLength = endAbs - startAbs;

                    if (packetRawLength <= 0)
                    {
                        cursor = startAbs + 1;
                        continue;
                    }

                    if (packetRawLength > _maxPacketSize)
                    {
                        // 无起始标志时整帧丢弃到结束标志之后，避免逐字节重扫后把超长帧的尾部当作完整包输出
                        cursor = _startFlag.IsEmpty ? endAbs : startAbs + 1;
                        continue;
                    }

                    var packet = new byte[packetRawLength];
                    // Copied out, because later appends and compaction reuse _buffer.
                    _buffer.AsSpan(startAbs, packetRawLength).CopyTo(packet);
                    result.Add(packet);
                    cursor = endAbs;
                    continue;
                }

                // No end found yet: wait for more data unless bytes since the start already exceed
                // the longest possible frame, as when lengths {16, 8} are set with an end flag and
                // 20 bytes have arrived without the flag at byte 8 or 16.
                int requireMaxLength = _validLengths.Length > 0 ? _maxValidLength : _maxPacketSize;

                if (_length - startAbs > requireMaxLength)
                {
                    // Skips this start and rescans from the next byte.
                    cursor = startAbs + 1;
                    continue;
                }

                // The frame is incomplete; keeping the cursor at its start makes the next Parse
                // rescan it from the start flag.
                cursor = startAbs;
                break;
            }

            _offset = cursor;
            CompactIfNeeded();
            return result;
        }

        /// <summary>
        /// 在给定片段中查找起始标志。
        /// </summary>
        private bool TryFindPacketStart(ReadOnlySpan<byte> span, out int startIndex)
        {
            if (_startFlag.IsEmpty)
            {
                // Without a start flag every frame begins at the cursor.
                startIndex = 0;
                return true;
            }

            startIndex = span.IndexOf(_startFlag.Span);
            if (startIndex < 0)
                return false;

            return true;
        }

        /// <summary>
        /// 尝试从给定内容片段中找到报文结束边界。
        /// </summary>
        /// <param name="contentSpan">从起始标志之后开始的切片（仅当前可见范围）。</param>
        /// <param name="startAbs">当前包起始在线性缓冲中的绝对位置。</param>
        /// <param name="bufLen">线性缓冲中当前可见字节总数。</param>
        /// <param name="endAbs">输出结束位置（exclusive）。</param>
        private bool TryFindPacketEnd(ReadOnlySpan<byte> contentSpan, int startAbs, int bufLen, out int endAbs)
        {
            endAbs = -1;

            // Fixed lengths take precedence; with them the end flag only confirms a length and is
            // never searched for.
            if (_validLengths.Length > 0)
            {
                return TryFindEndByValidLengths(contentSpan, startAbs, bufLen, out endAbs);
            }

            return TryFindEndByFlags(contentSpan, startAbs, out endAbs);
        }

        /// <summary>
        /// 仅按固定长度集合从起始位置尝试匹配结束位置。
        /// </summary>
        private bool TryFindEndByValidLengths(ReadOnlySpan<byte> contentSpan, int startAbs, int bufLen, out int endAbs)
        {
            endAbs = -1;
            // Quick exit when even the shortest length runs past the buffered data.
            if (_minValidLength > 0 && startAbs + _minValidLength > bufLen)
                return false;
            
            int startLen = _startFlag.Length;
            int endLen = _endFlag.Length;

            foreach (int validLength in _validLengths)
            {
                if (startAbs + validLength > bufLen)
                    continue;

                if (!_endFlag.IsEmpty)
                {
                    // Offset of the end flag inside content: with a 2-byte start flag, 1-byte end
                    // flag and length 10, the end flag must sit at content index 7.
                    int endIndex = validLength - startLen - endLen;
                    // Keeps the slice inside content, so a length too short to hold both flags is
                    // never tried.
                    if (endIndex >= 0 && endIndex <= contentSpan.Length - endLen)
                    {
                        if (contentSpan.Slice(endIndex, endLen).SequenceEqual(_endFlag.Span))
                        {
                            endAbs = startAbs + validLength;
                            return true;
                        }
                    }
                }
                else
                {
                    // Without an end flag the longest length that fits wins: lengths {16, 8} with
                    // 12 bytes buffered give 8.
                    endAbs = startAbs + validLength;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 以标志为依据查找结束位置。
        /// </summary>
        private bool TryFindEndByFlags(ReadOnlySpan<byte> contentSpan, int startAbs, out int endAbs)
        {
            endAbs = -1;

            if (!_endFlag.IsEmpty)
            {
                // The first end flag after the start ends the frame, flag included: a 2-byte start
                // at 40 and a 2-byte end flag at content index 5 give endAbs 49, a 9-byte frame.
                int endIndex = contentSpan.IndexOf(_endFlag.Span);
                if (endIndex >= 0)
                {
                    endAbs = startAbs + _startFlag.Length + endIndex + _endFlag.Length;
                    return true;
                }

                return false;
            }

            if (!_startFlag.IsEmpty)
            {
                // With only a start flag, the next start flag ends the frame and is not part of
                // it, so the last frame stays buffered until another start arrives or Flush is
                // called.
                int nextHeader = contentSpan.IndexOf(_startFlag.Span);
                if (nextHeader >= 0)
                {
                    endAbs = startAbs + _startFlag.Length + nextHeader;
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// 根据当前消费进度，在合适时间压缩缓冲区。
        /// 线性缓冲场景下，已消费部分会留在数组前方，需要定期前移并收缩尾部就足够。
        /// </summary>
        private void CompactIfNeeded()
        {
            if (_offset == 0)
            {
                // Nothing consumed, so only shrinking is considered.
                ShrinkBufferIfNeeded(_length);
                return;
            }

            int remaining = _length - _offset;
            if (remaining == 0)
            {
                // Everything consumed: reset instead of moving zero bytes.
                Reset();
                return;
            }

            // 阈值：只有已消费部分占缓冲区超过 1/4 时才压缩
            // 避免每个包都做一次 O(n) 的搬移
            if (_offset < _buffer.Length / 4)
            {
                return;
            }

            // Reached once consumed bytes are at least a quarter of the buffer: with 8192 bytes
            // and offset 3000 (≥ 2048), the pending bytes slide to index 0.
            _buffer.AsSpan(_offset, remaining).CopyTo(_buffer);
            _length = remaining;
            _offset = 0;
            ShrinkBufferIfNeeded(remaining);
        }

        /// <summary>
        /// 回收扩容后的大块缓冲区。
        /// 剩余数据不超过初始容量时收缩回初始容量并保留剩余数据；
        /// 否则保留当前扩容后的大小继续等下一片数据。
        /// </summary>
        private void ShrinkBufferIfNeeded(int remaining)
        {
            // Only a grown buffer is replaced, and only when the pending bytes, which start at
            // index 0 here, fit in the initial size.
            if (_buffer.Length <= _initialBufferSize)
            {
                return;
            }

            if (remaining > _initialBufferSize)
            {
                return;
            }

            var newBuffer = new byte[_initialBufferSize];
            if (remaining > 0)
            {
                _buffer.AsSpan(0, remaining).CopyTo(newBuffer);
            }

            _buffer = newBuffer;
        }
    }
}
