/*
 * Descriptor a discovered process publishes: identity, start times, pipe name, token, window title
 * and framework.
 */
namespace XamlMcp.Protocol;

public sealed record DiscoveryInstanceDto(
    int SchemaVersion,
    int Pid,
    DateTime ProcessStartedUtc,
    string PipeName,
    string Token,
    string ProcessName,
    string MainWindowTitle,
    DateTime StartedUtc,
    string FrameworkId,
    string FrameworkVersion);
