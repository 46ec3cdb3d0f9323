namespace XamlMcp.Agent.Hosting;

/// <summary>Content types of the asset files an app commonly embeds, by file extension.</summary>
public static class MimeTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".webp"] = "image/webp",
        [".ico"] = "image/x-icon",
        [".svg"] = "image/svg+xml",
        [".ttf"] = "font/ttf",
        [".otf"] = "font/otf",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".json"] = "application/json",
        [".xml"] = "application/xml",
        [".xaml"] = "application/xml",
        [".axaml"] = "application/xml",
        [".txt"] = "text/plain",
        [".md"] = "text/markdown",
        [".css"] = "text/css",
        [".html"] = "text/html",
        [".htm"] = "text/html",
        [".js"] = "text/javascript",
        [".wav"] = "audio/wav",
        [".mp3"] = "audio/mpeg",
    };

    /// <summary>
    /// The content type for the extension of <paramref name="path"/> (a file name, path or URI
    /// path); null when the extension is missing or not known.
    /// </summary>
    public static string? ForExtension(string path)
    {
        string extension = Path.GetExtension(path);
        return extension.Length > 0 && ByExtension.TryGetValue(extension, out string? type) ? type : null;
    }
}
