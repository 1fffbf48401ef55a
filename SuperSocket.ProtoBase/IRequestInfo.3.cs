namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// 有消息体和消息头的对象
    /// </summary>
    /// <typeparam name="TRequestHeader"></typeparam>
    /// <typeparam name="TRequestBody"></typeparam>
    public interface IRequestInfo<TRequestHeader, TRequestBody> : IRequestInfo<TRequestBody>
    {

        /// <summary>
        /// Gets the header.
        /// </summary>
        /// <value>
        /// The header.
        /// </value>
        TRequestHeader Header { get; }
    }
}
