namespace Elvoro.Viewer.Contracts.Media;

/// <summary>Shared resource limits for source-owned media ingestion.</summary>
public static class MediaAdmissionPolicy
{
    /// <summary>Maximum encoded bytes admitted for one image.</summary>
    public const long MaxEncodedBytes = 64L * 1024 * 1024;

    /// <summary>Maximum pixel width admitted for decode-aware image metadata.</summary>
    public const int MaxPixelWidth = 16_384;

    /// <summary>Maximum pixel height admitted for decode-aware image metadata.</summary>
    public const int MaxPixelHeight = 16_384;

    /// <summary>Maximum pixel area admitted for one still image.</summary>
    public const long MaxPixelArea = 64_000_000;
}
