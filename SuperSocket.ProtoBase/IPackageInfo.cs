namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Package info interface
    /// </summary>
    public interface IPackageInfo
    {
    }
}
