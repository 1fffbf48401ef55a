namespace SuperSocket.ProtoBase
{
    /// <summary>
    /// Reads the bytes of a received package
    /// </summary>
    public interface IBufferStream
    {
        int Length { get; }

        /// <summary>
        /// Copies up to count bytes into buffer at offset, and returns how many were copied.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);
    }
}
