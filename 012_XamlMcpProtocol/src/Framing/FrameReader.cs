/*
 * Reads one frame from the stream: the header is taken one byte at a time until CRLF CRLF, within
 * a 1024-byte cap and with any byte of 0x80 or above rejected. The first content-length line gives
 * the body size, which is checked against the limit before exactly that many body bytes are read.
 * The reader reuses `_single` and `_headerBuffer` on every call, so calls on one reader must not
 * overlap. A null result means the stream ended cleanly between frames.
 */
using System.Buffers;
using System.Text;

namespace XamlMcp.Protocol.Framing;

/// <summary>
/// Reads the exact frame format ContentLengthMessageCodec produces: a textual header block ending in CRLF CRLF, then body.
/// </summary>
/// <exception cref="MalformedFrameException">missing/non-numeric Content-Length, non-ASCII header bytes, header block exceeding MaxHeaderBytes.</exception>
/// <exception cref="FrameTooLargeException">a valid declared length exceeding the configured maximum; raised before the body is read.</exception>
public sealed class FrameReader
{
    /// <summary>
    /// The cap includes the four terminator bytes, so a header of exactly 1024 bytes ending in CRLF
    /// CRLF is accepted and the 1025th byte throws.
    /// </summary>
    public const int MaxHeaderBytes = 1024;

    private const string ContentLengthName = "content-length";
    private readonly Stream _stream;
    private readonly Func<int> _maxFrameBytes;

    private readonly byte[] _single = new byte[1];        // preallocated once per reader
    private readonly byte[] _headerBuffer = new byte[MaxHeaderBytes];          // preallocated once per reader; a header may legally fill it completely

    /// <exception cref="ArgumentNullException">stream or maxFrameBytes is null.</exception>
    public FrameReader(Stream stream, Func<int> maxFrameBytes)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _maxFrameBytes = maxFrameBytes ?? throw new ArgumentNullException(nameof(maxFrameBytes));
    }

    public async Task<byte[]?> ReadFrameAsync(CancellationToken cancellationToken = default)
    {
        string? headerSection = await ReadHeaderSectionAsync(cancellationToken).ConfigureAwait(false);
        if (headerSection == null)
        {
            return null;
        }

        int declaredLength = ParseContentLength(headerSection);
        // The delegate is called once per frame, so a changed limit applies from the next frame
        // on.
        int maxFrameBytes = _maxFrameBytes();
        if (declaredLength > maxFrameBytes)
        {
            throw new FrameTooLargeException(declaredLength, maxFrameBytes);
        }

        // A declared length of 0 yields an empty array and skips the loop.
        byte[] body = new byte[declaredLength];
        int read = 0;
        while (read < declaredLength)
        {
            // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
            // declared count is reached.
            int chunk = await _stream.ReadAsync(body.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (chunk == 0)
            {
                throw new MalformedFrameException(
                    $"Stream ended {declaredLength - read} bytes short of the declared frame length.");
            }
            read += chunk;
        }

        return body;
    }

    /// <returns>the section's bytes as text; null only when the stream ended cleanly before the first header byte.</returns>
    private async Task<string?> ReadHeaderSectionAsync(CancellationToken cancellationToken)
    {
        byte[] buffer = _headerBuffer;
        int length = 0;
        do
        {
            // Reading single bytes means no body byte is consumed past the terminator, because a
            // stream cannot push bytes back.
            int oneByte = await _stream.ReadAsync(_single.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
            if (oneByte == 0)
            {
                if (length == 0)
                {
                    return null;
                }
                throw new MalformedFrameException("Stream ended inside a frame header.");
            }

            if (_single[0] >= 0x80)
            {
                throw new MalformedFrameException("Non-ASCII byte 0x" + _single[0].ToString("X2") + " in frame header.");
            }

            // This check runs before the store, so the buffer never overflows.
            if (length == buffer.Length)
            {
                throw new MalformedFrameException(
                    "Frame header exceeded " + MaxHeaderBytes + " bytes without a terminator.");
            }

            buffer[length++] = _single[0];
        }
        // The `length < 4` test short-circuits first, which keeps the indexes below from going
        // negative on the first three bytes.
        while (length < 4 || buffer[length - 4] != (byte)'\r' || buffer[length - 3] != (byte)'\n' ||
               buffer[length - 2] != (byte)'\r' || buffer[length - 1] != (byte)'\n');

        // The four terminator bytes are dropped; the CRLFs between header lines stay for the split
        // below.
        return Encoding.ASCII.GetString(buffer, 0, length - 4);
    }

    private static int ParseContentLength(string headerSection)
    {
        // The first content-length line wins and later duplicates are ignored. Lines without a
        // colon and other header names are skipped.
        foreach (string line in headerSection.Split("\r\n"))
        {
            int separator = line.IndexOf(':');
            if (separator < 0 || !line.AsSpan(0, separator).Trim().Equals(ContentLengthName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            ReadOnlySpan<char> value = line.AsSpan(separator + 1).Trim();
            // Overflowing values such as "99999999999" fail TryParse, and "-5" is rejected by the
            // sign test. Zero is valid.
            if (!int.TryParse(value, out int parsed) || parsed < 0)
            {
                throw new MalformedFrameException("Invalid Content-Length value '" + value.ToString() + "'.");
            }
            return parsed;
        }
        throw new MalformedFrameException("Frame header has no Content-Length.");
    }
}
