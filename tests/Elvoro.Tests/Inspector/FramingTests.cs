/*
 * Tests the Content-Length framed transport: frames written to a stream read back in order and
 * then end with null, malformed headers are refused, and a declared length over the limit fails
 * before any body is read.
 */
using System.Text;
using XamlMcp.Protocol.Framing;
using Xunit;

namespace Elvoro.Tests.Inspector;

public class FramingTests
{
    [Fact]
    public async Task WrittenFramesReadBackInOrderThenEndCleanly()
    {
        var stream = new MemoryStream();
        var writer = new FrameWriter(stream);
        await writer.WriteFrameAsync(Encoding.UTF8.GetBytes("{\"a\":1}"));
        // A non-ASCII payload checks that multi-byte UTF-8 bodies round-trip intact.
        await writer.WriteFrameAsync(Encoding.UTF8.GetBytes("é"));
        stream.Position = 0;

        // The second argument supplies the maximum frame size in bytes.
        var reader = new FrameReader(stream, () => 1024);
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString((await reader.ReadFrameAsync())!));
        Assert.Equal("é", Encoding.UTF8.GetString((await reader.ReadFrameAsync())!));
        Assert.Null(await reader.ReadFrameAsync());
    }

    [Theory]
    [InlineData("Content-Type: text\r\n\r\n{}")]
    [InlineData("Content-Length: two\r\n\r\n{}")]
    [InlineData("Content-Length: 10\r\n\r\n{}")]
    [InlineData("Content-Length: 2\r\n")]
    public async Task MalformedFramesAreRefused(string raw)
    {
        var reader = new FrameReader(new MemoryStream(Encoding.ASCII.GetBytes(raw)), () => 1024);
        await Assert.ThrowsAsync<MalformedFrameException>(() => reader.ReadFrameAsync());
    }

    [Fact]
    public async Task AFrameOverTheLimitIsRefusedBeforeItsBody()
    {
        // No body follows the header, so if the reader tried to read the body it would fail some
        // other way. Getting FrameTooLargeException shows the size check comes first.
        var reader = new FrameReader(new MemoryStream(Encoding.ASCII.GetBytes("Content-Length: 100\r\n\r\n")), () => 10);
        var error = await Assert.ThrowsAsync<FrameTooLargeException>(() => reader.ReadFrameAsync());
        Assert.Equal(100, error.DeclaredLength);
    }
}
