using System;

namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// A receive filter which uses begin-mark and end-mark to split requests (with fixed length request body)
    /// </summary>
    /// <typeparam name="TPackageInfo"></typeparam>
    public abstract class BeginEndMarkFixedBodyReceiveFilter<TPackageInfo> : IReceiveFilter<TPackageInfo>, IPackageResolver<TPackageInfo>
        where TPackageInfo : IPackageInfo
    {
        /// <summary>
        /// Begin and end marks are matched statefully, so a mark split across two reads is still
        /// found.
        /// </summary>
        private readonly SearchMarkState<byte> m_BeginSearchState;
        private readonly SearchMarkState<byte> m_EndSearchState;

        private bool m_FoundBegin = false;

        private int m_packageLen = 0;
        // 标记长度字段读取的字节数，用来重组分包的数据
        private int m_LenBytesRead = 0;
        //  包长度定长
        private int m_FixedLen = 0;
        /// <summary>
        /// Collects the fixed-size length field byte by byte, because the field itself may arrive
        /// split across reads.
        /// </summary>
        private byte[] m_packagelenbuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="BeginEndMarkFixedBodyReceiveFilter&lt;TPackageInfo&gt;"/> class.
        /// </summary>
        /// <param name="beginMark">The begin mark.</param>
        /// <param name="endMark">The end mark.</param>
        /// <param name="fixedlen">缓存的长度</param>
        public BeginEndMarkFixedBodyReceiveFilter(byte[] beginMark, byte[] endMark, int fixedlen)
        {
            m_BeginSearchState = new SearchMarkState<byte>(beginMark);
            m_EndSearchState = new SearchMarkState<byte>(endMark);
            m_FixedLen = fixedlen;
            m_packagelenbuffer = new byte[m_FixedLen];
        }

        /// <summary>
        /// Returns true when lengths differ or any byte differs, so an identical mark leaves the
        /// search state untouched.
        /// </summary>
        private bool CheckChanged(byte[] oldMark, byte[] newMark)
        {
            if (oldMark.Length != newMark.Length)
                return true;

            for (var i = 0; i < oldMark.Length; i++)
            {
                if (oldMark[i] != newMark[i])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Changes the begin mark.
        /// </summary>
        /// <param name="beginMark">The begin mark.</param>
        public void ChangeBeginMark(byte[] beginMark)
        {
            if (!CheckChanged(m_BeginSearchState.Mark, beginMark))
                return;

            m_BeginSearchState.Change(beginMark);
        }

        /// <summary>
        /// Changes the end mark.
        /// </summary>
        /// <param name="endMark">The end mark.</param>
        public void ChangeEndMark(byte[] endMark)
        {
            if (!CheckChanged(m_EndSearchState.Mark, endMark))
                return;

            m_EndSearchState.Change(endMark);
        }

        /// <summary>
        /// Filters the request info from the specified buffer.
        /// </summary>
        /// <param name="data">The buffer.</param>
        /// <param name="rest">The rest, didn't parse to package.</param>
        /// <returns></returns>
        public virtual TPackageInfo Filter(BufferList data, out int rest)
        {
            rest = 0;

            int searchStartPos, searchLength;

            ArraySegment<byte> segment = data.Last;
            byte[] buffer = segment.Array;
            int offset = segment.Offset;
            int length = segment.Count;

            // mark look up start position in this segment
            int mlfsPos = 0;

            // The begin mark is searched only once per package; later calls continue reading the
            // length field and body.
            if (!m_FoundBegin)
            {
                // Try to find begin mark
                int beginMarkPos = StateFullSearch.SearchMark(buffer, offset, length, m_BeginSearchState, out mlfsPos);

                if (beginMarkPos < 0)
                {
                    //Haven't found begin mark
                    if (m_BeginSearchState.Matched > 0 && (data.Total == m_BeginSearchState.Matched))
                        return default(TPackageInfo);

                    State = FilterState.Error;
                    return default(TPackageInfo);
                }

                // The begin mark must sit at the very start of the segment; any leading bytes put
                // the filter in the error state.
                if (beginMarkPos != offset)
                {
                    State = FilterState.Error;
                    return default(TPackageInfo);
                }

                m_FoundBegin = true;
                searchStartPos = offset + mlfsPos;
                // Nothing after the begin mark in this segment, so return and read the length
                // field next call.
                if (!((offset + length) > searchStartPos))
                    return default(TPackageInfo);

                // Number of bytes after the begin mark; for example offset 0, length 10 and mark
                // end at 2 gives 8.
                searchLength = (offset + length) - searchStartPos;
            }
            else
            {
                searchStartPos = offset;
                // Continuing a package already begun, so the whole new segment is searched.
                searchLength = length;
            }

            while (true)
            {
                // The body length is known only after all m_FixedLen length bytes have been
                // gathered.
                if (m_packageLen == 0)
                {
                    if (searchLength > 0)
                    {
                        if (m_packagelenbuffer == null)
                        {
                            m_packagelenbuffer = new byte[m_FixedLen];
                            m_LenBytesRead = 0;
                        }
                        for (int i = 0; i < searchLength; i++)
                        {
                            if (m_LenBytesRead < m_FixedLen)
                            {
                                m_packagelenbuffer[m_LenBytesRead] = buffer[searchStartPos + i];
                                m_LenBytesRead++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        if (m_LenBytesRead == m_FixedLen)
                        {
                            // Reads the length in the machine's byte order, so m_FixedLen must be
                            // at least 4.
                            var bodyLen = BitConverter.ToInt32(m_packagelenbuffer, 0);
                            // Rejects negative lengths and any value that would overflow when 20
                            // is added.
                            if (bodyLen < 0 || bodyLen > int.MaxValue - 20)
                            {
                                State = FilterState.Error;
                                return default(TPackageInfo);
                            }
                            // Total package length is the body length plus 20 bytes of framing; a
                            // body of 100 gives 120.
                            m_packageLen = bodyLen + 20; // 确定包长度
                            // No byte of the end mark can have arrived yet, so wait for more data.
                            if (m_packageLen > data.Total + m_EndSearchState.Mark.Length)
                            {
                                return default(TPackageInfo);
                            }
                        }
                        else
                        {
                            return default(TPackageInfo);
                        }
                    }
                }
                // Try to find end mark
                int endMarkPos;
                // An end-mark byte sequence can also appear inside the body, so each match is
                // checked against the expected package length.
                var endMarkIndex = StateFullSearch.SearchMark(buffer, searchStartPos, searchLength, m_EndSearchState, out endMarkPos);

                if (endMarkIndex < 0)
                {
                    return default(TPackageInfo);
                }

                mlfsPos += endMarkPos;

                // Bytes from earlier segments plus bytes up to and including this end mark in the
                // current segment.
                var packageLength = (data.Total - length + mlfsPos);
                // The match ended before the declared length, so it was body data; continue
                // searching after it, keeping the part of the mark that may begin the real one.
                if (packageLength < m_packageLen)
                {
                    // continue find end mark
                    StateFullSearch.SearchMark(m_EndSearchState.Mark, 1, m_EndSearchState.Mark.Length - 1, m_EndSearchState, out _);
                    searchStartPos = offset + mlfsPos;
                    searchLength = length - mlfsPos;

                    if (searchLength == 0)
                        return default(TPackageInfo);
                    continue;
                }

                // Bytes after the end mark belong to the next package and are handed back through
                // rest.
                rest = length - mlfsPos;

                if (rest > 0)
                    data.SetLastItemLength(mlfsPos);

                // A default result means the subclass rejected this candidate, and the search
                // continues after the mark.
                var package = ResolvePackage(this.GetBufferStream(data));

                if (!ReferenceEquals(package, default(TPackageInfo)))
                {
                    //found the end, reset the mark finding status (avoid reset it outside by compare Type)
                    Reset();
                    return package;
                }

                if (rest > 0)
                {
                    searchStartPos = offset + mlfsPos;
                    searchLength = rest;
                    continue;
                }

                return default(TPackageInfo);
            }
        }

        /// <summary>
        /// Resolves the package from the special filter.
        /// </summary>
        /// <param name="bufferStream">The buffer stream.</param>
        /// <returns></returns>
        public abstract TPackageInfo ResolvePackage(IBufferStream bufferStream);

        /// <summary>
        /// Gets the next receive filter.
        /// </summary>
        /// <value>
        /// The next receive filter.
        /// </value>
        public IReceiveFilter<TPackageInfo> NextReceiveFilter { get; protected set; }

        /// <summary>
        /// Gets the filter state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public FilterState State { get; protected set; }

        /// <summary>
        /// Resets this instance for the next round parsing.
        /// </summary>
        public void Reset()
        {
            m_BeginSearchState.Matched = 0;
            m_EndSearchState.Matched = 0;
            m_FoundBegin = false;
            m_packageLen = 0;
            // A fresh buffer is allocated so a previously returned package cannot share the length
            // bytes.
            m_packagelenbuffer = new byte[m_FixedLen];
            m_LenBytesRead = 0;
        }
    }
}
