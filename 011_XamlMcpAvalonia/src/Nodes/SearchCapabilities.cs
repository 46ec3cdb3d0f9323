using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Media;

namespace XamlMcp.Avalonia.Nodes;

/// <summary>
/// Which search-domain kinds this server implements.
/// </summary>
public sealed record SearchCapabilities(bool StyleClass = true, bool PseudoClass = true);
