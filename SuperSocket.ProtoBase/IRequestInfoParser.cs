namespace SuperSocket.ProtoBase
{
    public interface IRequestInfoParser<TRequestInfo> where TRequestInfo : IPackageInfo
    {
        /// <summary>
        /// Builds a request from the length bytes of source that start at offset.
        /// </summary>
        TRequestInfo ParseRequestInfo(byte[] source, int offset, int length);
    }
}
