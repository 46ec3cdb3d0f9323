/*
 * Two records: an authenticate request carrying a token, and its result carrying capabilities.
 */
namespace XamlMcp.Protocol;

public sealed record AuthenticateRequest(string Token);

public sealed record AuthenticateResult(CapabilitiesDto Capabilities);
