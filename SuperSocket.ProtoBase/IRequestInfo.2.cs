namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// 有固定消息体的对象
    /// </summary>
    /// <typeparam name="TRequestBody"></typeparam>
    public interface IRequestInfo<TRequestBody> : IRequestInfo
    {
        /// <summary>
        /// 获取消息体
        /// </summary>
        TRequestBody Body { get; }
    }
}
