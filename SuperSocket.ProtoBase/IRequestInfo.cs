namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Request info interface
    /// </summary>
    public interface IRequestInfo
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        string Key { get; }
    }
}
