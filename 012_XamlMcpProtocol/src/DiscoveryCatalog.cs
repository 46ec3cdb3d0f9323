/*
 * Finds running instances by scanning a directory of JSON descriptor files. ReadEntries reads each
 * *.json file and validates it through DiscoveryReader. It keeps each valid descriptor together
 * with its path and deletes any file that fails validation. IO and access errors caused by files
 * or the directory vanishing mid-scan are swallowed, so callers get whatever could be read.
 * DiscoveryPaths takes the directory from an explicit override, then the XAML_MCP_DIR variable,
 * then a folder under local application data.
 */
using System.Text.Json;

namespace XamlMcp.Protocol;

public readonly record struct DiscoveryEntry(string Path, DiscoveryInstanceDto Instance);

public static class DiscoveryCatalog
{
    public static IReadOnlyList<DiscoveryInstanceDto> Read(string directory)
    {
        return ReadEntries(directory).Select(static entry => entry.Instance).ToList();
    }

    public static IReadOnlyList<DiscoveryEntry> ReadEntries(string directory)
    {
        // A missing directory yields an empty list rather than an error.
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var entries = new List<DiscoveryEntry>();

        try
        {
            foreach (string path in Directory.EnumerateFiles(directory, "*.json"))
            {
                string json;

                try
                {
                    json = File.ReadAllText(path);
                }
                catch (Exception exception) when (IsRacingIoFailure(exception))
                {
                    // An inspected process may delete its own discovery descriptor during exit cleanup.
                    continue;
                }

                DiscoveryInstanceDto? instance = DiscoveryReader.TryRead(json);
                if (instance is not null)
                {
                    entries.Add(new DiscoveryEntry(path, instance));
                }
                else
                {
                    // Malformed JSON, a wrong schema version and incomplete descriptors are all
                    // deleted as stale, so later scans skip them.
                    TryDelete(path);
                }
            }
        }
        catch (Exception exception) when (IsRacingIoFailure(exception))
        {
            // The directory can disappear after its existence check in the same shutdown race.
        }

        return entries;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (IsRacingIoFailure(exception))
        {
            // Another inspector or the app itself can remove the stale file first.
        }
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are treated as races; any other exception
    /// reaches the caller.
    /// </summary>
    private static bool IsRacingIoFailure(Exception exception)
        => exception is IOException or UnauthorizedAccessException;
}

public static class DiscoveryPaths
{
    public static string ResolveDirectory(string? directoryOverride = null)
    {
        // A non-null override wins even when it is an empty string.
        return directoryOverride
            ?? Environment.GetEnvironmentVariable("XAML_MCP_DIR")
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "XamlMcp",
                "instances");
    }
}

public static class DiscoveryReader
{
    public static DiscoveryInstanceDto? TryRead(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // One-release compatibility: v0 descriptors are rejected, not migrated. The stale
            // record is useless once its process exits, and dual-shape code would outlive that
            // release's rationale.
            string schemaVersionName = InspectorJson.Options.PropertyNamingPolicy!.ConvertName(nameof(DiscoveryInstanceDto.SchemaVersion));
            // Only an integer of exactly 1 passes; a missing value, a string, a fractional number
            // or any other number returns null.
            if (!document.RootElement.TryGetProperty(schemaVersionName, out JsonElement schemaVersionElement) ||
                schemaVersionElement.ValueKind != JsonValueKind.Number ||
                !schemaVersionElement.TryGetInt32(out int schemaVersion) || schemaVersion != 1)
            {
                return null;
            }

            DiscoveryInstanceDto? instance = JsonSerializer.Deserialize<DiscoveryInstanceDto>(document.RootElement, InspectorJson.Options);
            // Requires a positive pid and a non-empty pipe name, token and process name. A null
            // string also fails the pattern.
            return instance is { Pid: > 0, PipeName.Length: > 0, Token.Length: > 0, ProcessName.Length: > 0 } ? instance : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
