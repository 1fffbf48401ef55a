namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Receive filter interface
    /// </summary>
    public interface IReceiveFilter<TPackageInfo>
        where TPackageInfo : IPackageInfo
    {
        /// <summary>
        /// Filters a package out of the received data; rest is the count of bytes after it.
        /// </summary>
        TPackageInfo Filter(BufferList data, out int rest);

        IReceiveFilter<TPackageInfo> NextReceiveFilter { get; }

        FilterState State { get; }

        void Reset();
    }
}
