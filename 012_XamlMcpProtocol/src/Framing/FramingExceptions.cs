/*
 * These failures derive from IOException, so code catching IOException also catches them. The
 * private protected constructor limits new subclasses to this assembly.
 */
using System.IO;

namespace XamlMcp.Protocol.Framing;

public abstract class FramingException : IOException
{
    private protected FramingException(string message)
        : base(message)
    {
    }
}

public sealed class MalformedFrameException : FramingException
{
    public MalformedFrameException(string message)
        : base(message)
    {
    }
}

public sealed class FrameTooLargeException : FramingException
{
    /// <summary>
    /// The two numbers are also kept as properties, so callers can read them without parsing the
    /// message.
    /// </summary>
    public FrameTooLargeException(int declaredLength, int maxFrameBytes)
        : base("Declared frame length " + declaredLength + " exceeds the limit of " + maxFrameBytes + " bytes.")
    {
        DeclaredLength = declaredLength;
        MaxFrameBytes = maxFrameBytes;
    }

    public int DeclaredLength { get; }

    public int MaxFrameBytes { get; }
}
