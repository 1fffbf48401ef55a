namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Filter state
    /// </summary>
    public enum FilterState
    {
        Normal = 0,
        Error = 1
    }
}
