/*
 * Immutable records that carry one applied style frame and its property setters, as returned by
 * the reflection-based diagnostics reader.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Styling;

namespace XamlMcp.Avalonia.Compat;

public sealed record StyleFrameInfo(
    string FrameType, string? SelectorText, bool IsActive, string Priority,
    IReadOnlyList<StyleSetterInfo> Setters);

public sealed record StyleSetterInfo(string Property, string? ValueText);
