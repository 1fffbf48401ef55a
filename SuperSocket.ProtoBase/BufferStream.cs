using System;

namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Reads the segments of a BufferList in order
    /// </summary>
    public class BufferStream : IBufferStream
    {
        private readonly BufferList m_Data;
        private int m_Index;
        private int m_Position;

        public BufferStream(BufferList data)
        {
            m_Data = data;
        }

        public int Length
        {
            get { return m_Data.Total; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            while (read < count && m_Index < m_Data.Segments.Count)
            {
                var segment = m_Data.Segments[m_Index];
                var n = Math.Min(count - read, segment.Count - m_Position);
                Array.Copy(segment.Array, segment.Offset + m_Position, buffer, offset + read, n);
                read += n;
                m_Position += n;
                if (m_Position == segment.Count)
                {
                    m_Index++;
                    m_Position = 0;
                }
            }
            return read;
        }
    }

    public static class ReceiveFilterExtensions
    {
        public static IBufferStream GetBufferStream<TPackageInfo>(this IReceiveFilter<TPackageInfo> receiveFilter, BufferList data)
            where TPackageInfo : IPackageInfo
        {
            return new BufferStream(data);
        }
    }
}
