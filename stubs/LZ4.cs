// Stand-in for the lz4net package (not served by any registry): an LZ4 frame stream handing on to K4os.Compression.LZ4.Streams.
namespace LZ4;

public enum LZ4StreamMode
{
    Compress,
    Decompress
}

/// <summary> Compresses what is written to, or decompresses what is read from, the inner stream; a file of several frames reads back whole. </summary>
public class LZ4Stream(Stream inner, LZ4StreamMode mode) : Stream
{
    private readonly Stream Inner = mode == LZ4StreamMode.Compress
        ? K4os.Compression.LZ4.Streams.LZ4Stream.Encode(inner)
        : K4os.Compression.LZ4.Streams.LZ4Stream.Decode(inner);

    public override bool CanRead => Inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => Inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush() => Inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => Inner.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => Inner.Write(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
