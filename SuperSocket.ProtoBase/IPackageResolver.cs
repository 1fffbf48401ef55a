namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Makes a package from its bytes
    /// </summary>
    public interface IPackageResolver<TPackageInfo>
    {
        TPackageInfo ResolvePackage(IBufferStream bufferStream);
    }
}
