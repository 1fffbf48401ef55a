using System;

namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// A mark and how many of its bytes the end of the last searched data matched
    /// </summary>
    public class SearchMarkState<T>
        where T : IEquatable<T>
    {
        public SearchMarkState(T[] mark)
        {
            Mark = mark;
        }

        public T[] Mark { get; private set; }

        public int Matched { get; set; }

        public void Change(T[] mark)
        {
            Mark = mark;
            Matched = 0;
        }
    }
}
