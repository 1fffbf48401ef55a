using System;
using System.Collections.Generic;

namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// The segments received for the package being filtered
    /// </summary>
    public class BufferList
    {
        internal readonly List<ArraySegment<byte>> Segments = new List<ArraySegment<byte>>();

        public ArraySegment<byte> Last
        {
            get { return Segments[Segments.Count - 1]; }
        }

        public int Total { get; private set; }

        public void Add(ArraySegment<byte> segment)
        {
            Segments.Add(segment);
            Total += segment.Count;
        }

        /// <summary>
        /// Cuts the last segment to its first length bytes.
        /// </summary>
        public void SetLastItemLength(int length)
        {
            var last = Last;
            Total -= last.Count - length;
            Segments[Segments.Count - 1] = new ArraySegment<byte>(last.Array, last.Offset, length);
        }
    }
}
