namespace XamlMcp.Protocol;

/// <summary>
/// The version constants that gate the protocol.
/// </summary>
public static class ProtocolInfo
{
    /// <summary>
    /// The wire protocol version. Agent and server must match exactly.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// The discovery/selection sub-protocol version; same exact-match rule.
    /// </summary>
    public const int DiscoverySchemaVersion = 1;

    /// <summary>
    /// Explains a mismatch: tells which side to update. Returns null when
    /// the versions match.
    /// </summary>
    public static string? DescribeMismatch(int agentProtocolVersion)
    {
        // Only an exact match passes; any other number, higher or lower, is a mismatch.
        if (agentProtocolVersion == ProtocolVersion)
        {
            return null;
        }

        // A lower agent number means the app's agent is older, so the advice points at the agent
        // package; a higher one points at the server.
        return $"Agent speaks protocol v{agentProtocolVersion} but this server speaks " +
               $"v{ProtocolVersion}. " +
               (agentProtocolVersion < ProtocolVersion
                   ? "Update the app's XamlMcp agent package."
                   : "Update the server: dotnet tool update -g XamlMcp.Server.");
    }
}
