using System;
using System.Collections.Generic;

namespace Mirovex.Core.Interface.Data
{
    /// <summary>
    /// Heads every frame: the number of payload bytes after the header, the number of segments
    /// and flags, each a little-endian int32.
    /// </summary>
    public struct MessageHeader
    {
        public const int Size = 12;

        public int Length;
        public int SegCount;
        public int Flags;
    }

    public class MessageBufferSegment
    {
        public byte[] Buffer;
        public int Length;
    }

    /// <summary>
    /// The bytes a connection has received or is to send, held in segments so that a large
    /// transfer needs no single huge array.
    /// </summary>
    public class MessageBuffer : IDisposable
    {
        private List<MessageBufferSegment> _segments = new List<MessageBufferSegment>();

        public int Length { get; private set; }

        public IEnumerable<MessageBufferSegment> Segments
        {
            get { return _segments; }
        }

        /// <summary>
        /// Copies the first count bytes of buffer, so the caller may reuse it.
        /// </summary>
        public void Add(byte[] buffer, int count)
        {
            Append(buffer, 0, count);
        }

        public byte[] Read(int offset, int count)
        {
            byte[] result = new byte[count];
            int done = 0;
            foreach (ArraySegment<byte> part in Range(offset, count))
            {
                Array.Copy(part.Array, part.Offset, result, done, part.Count);
                done += part.Count;
            }
            return result;
        }

        public MessageBuffer ReadIntoMsgBuffer(int offset, int count)
        {
            MessageBuffer result = new MessageBuffer();
            foreach (ArraySegment<byte> part in Range(offset, count))
            {
                result.Append(part.Array, part.Offset, part.Count);
            }
            return result;
        }

        /// <summary>
        /// Throws away all the bytes; the buffer is empty afterwards.
        /// </summary>
        public void Dispose()
        {
            _segments.Clear();
            Length = 0;
        }

        private void Append(byte[] buffer, int offset, int count)
        {
            byte[] copy = new byte[count];
            Array.Copy(buffer, offset, copy, 0, count);
            _segments.Add(new MessageBufferSegment { Buffer = copy, Length = count });
            Length += count;
        }

        // The parts of the segments that hold the bytes from offset to offset + count.
        private IEnumerable<ArraySegment<byte>> Range(int offset, int count)
        {
            foreach (MessageBufferSegment segment in _segments)
            {
                if (count == 0)
                {
                    yield break;
                }
                if (offset >= segment.Length)
                {
                    offset -= segment.Length;
                    continue;
                }
                int n = Math.Min(segment.Length - offset, count);
                yield return new ArraySegment<byte>(segment.Buffer, offset, n);
                offset = 0;
                count -= n;
            }
        }
    }
}
