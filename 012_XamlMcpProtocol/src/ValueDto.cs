namespace XamlMcp.Protocol;

/// <summary>
/// One typed value on the wire. Value-like kinds carry <see cref="Text"/>, a form that can be
/// sent back to set the value; summary-only kinds (bindings, templates, control references,
/// collections) carry <see cref="Summary"/> and no text.
/// </summary>
/// <param name="Kind">What the value is; decides how <see cref="Text"/> is read back.</param>
/// <param name="Text">The value's text form, cut to <see cref="ProtocolValueRules.MaxTextLength"/>; null when it has none.</param>
/// <param name="TypeName">The runtime type's short name.</param>
/// <param name="Summary">A short human-readable description.</param>
/// <param name="Truncated">True when <see cref="Text"/> was cut.</param>
public sealed record ValueDto(
    ValueKind Kind,
    string? Text = null,
    string? TypeName = null,
    string? Summary = null,
    bool Truncated = false);
