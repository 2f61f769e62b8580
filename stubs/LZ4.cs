// Stand-in for the lz4net package (not served by any registry): an LZ4 frame stream handing on to K4os.Compression.LZ4.Streams.
namespace LZ4;

public enum LZ4StreamMode
{
    Compress,
    Decompress
}

/// <summary>
/// Compresses what is written to, or decompresses what is read from, the inner stream; a file of several frames reads back whole.
/// Flush ends the current frame, so the inner stream holds complete data, and the next Write starts a new one.
/// </summary>
public class LZ4Stream(Stream inner, LZ4StreamMode mode) : Stream
{
    private readonly Stream? Decoder = mode == LZ4StreamMode.Decompress ? K4os.Compression.LZ4.Streams.LZ4Stream.Decode(inner) : null;
    private Stream? Encoder;

    public override bool CanRead => mode == LZ4StreamMode.Decompress;
    public override bool CanSeek => false;
    public override bool CanWrite => mode == LZ4StreamMode.Compress;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush()
    {
        Encoder?.Dispose();
        Encoder = null;
        inner.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count) => Decoder!.Read(buffer, offset, count);

    public override void Write(byte[] buffer, int offset, int count) =>
        (Encoder ??= K4os.Compression.LZ4.Streams.LZ4Stream.Encode(inner, leaveOpen: true)).Write(buffer, offset, count);

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Encoder?.Dispose();
            Decoder?.Dispose();
            inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
