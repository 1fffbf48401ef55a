using System;

namespace SuperSocket.ProtoBase
{
    public static class StateFullSearch
    {
        /// <summary>
        /// Returns where the mark stands in source (offset when it completes a match begun in the
        /// last search), or -1; parsedLength counts the bytes from offset through the mark's end.
        /// A match cut off by the end of source is kept in searchState for the next search.
        /// </summary>
        public static int SearchMark<T>(T[] source, int offset, int length, SearchMarkState<T> searchState, out int parsedLength)
            where T : IEquatable<T>
        {
            var mark = searchState.Mark;
            var end = offset + length;
            var matched = searchState.Matched;
            searchState.Matched = 0;
            parsedLength = 0;

            if (matched > 0)
            {
                var i = 0;
                while (matched + i < mark.Length && i < length && source[offset + i].Equals(mark[matched + i]))
                    i++;

                if (matched + i == mark.Length)
                {
                    parsedLength = i;
                    return offset;
                }

                if (i == length)
                {
                    searchState.Matched = matched + i;
                    return -1;
                }
            }

            for (var pos = offset; pos < end; pos++)
            {
                var n = 0;
                while (n < mark.Length && pos + n < end && source[pos + n].Equals(mark[n]))
                    n++;

                if (n == mark.Length)
                {
                    parsedLength = pos + n - offset;
                    return pos;
                }

                if (pos + n == end)
                {
                    searchState.Matched = n;
                    return -1;
                }
            }

            return -1;
        }
    }
}
