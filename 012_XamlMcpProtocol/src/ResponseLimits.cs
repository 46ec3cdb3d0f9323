/*
 * Fixed caps: 8 MiB, 8192 pixels per side, and 16,777,216 pixels in total.
 */
namespace XamlMcp.Protocol;

public static class ResponseLimits
{
    public const int MaxBytes = 8 * 1024 * 1024;
    public const int MaxSidePixels = 8192;
    public const int MaxTotalPixels = 16 * 1024 * 1024;
}
