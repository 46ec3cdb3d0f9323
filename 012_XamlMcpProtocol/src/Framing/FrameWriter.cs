/*
 * Writes one frame: an ASCII "Content-Length: N" header and blank line, followed by the body, both
 * copied into one pooled buffer so they go out in a single write and are then flushed.
 */
using System.Buffers;
using System.Text;

namespace XamlMcp.Protocol.Framing;

/// <summary>
/// Writes exactly the bytes ContentLengthMessageCodec emits: "Content-Length: N\r\n\r\n" followed by the body.
/// </summary>
/// <exception cref="ArgumentNullException">stream is null.</exception>
public sealed class FrameWriter
{
    private readonly Stream _stream;

    public FrameWriter(Stream stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    public async Task WriteFrameAsync(ReadOnlyMemory<byte> body, CancellationToken cancellationToken = default)
    {
        // Every character is ASCII, so the character count equals the byte count, which keeps
        // `total` exact.
        string header = "Content-Length: " + body.Length + "\r\n\r\n";
        int total = header.Length + body.Length;
        // Rent may return a larger array, so only the first `total` bytes are written.
        byte[] rented = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            int headerBytes = Encoding.ASCII.GetBytes(header.AsSpan(), rented);
            body.Span.CopyTo(rented.AsSpan(headerBytes));
            await _stream.WriteAsync(rented.AsMemory(0, total), cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The array is returned to the pool even when the write fails or is cancelled.
            ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
