/*
 * Specializes the generic node registry for Avalonia objects and pulls display text from
 * TextBlock, TextBox and string-content ContentControl nodes, which TreeFingerprint puts into its
 * digest.
 */
using System.Numerics;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.VisualTree;
using XamlMcp.Agent.Hosting;

namespace XamlMcp.Avalonia.Nodes;

public sealed class NodeRegistry : NodeRegistry<AvaloniaObject>;

/// <summary>Text display extraction.</summary>
internal static class NodeText
{
    /// <summary>
    /// Character cap passed to ProtocolText.TruncateDisplay by Truncate.
    /// </summary>
    public const int MaxDisplayLength = 256;

    /// <summary>
    /// TextBlock.Text; TextBox.Text; ContentControl with a string Content.
    /// </summary>
    public static string? Extract(AvaloniaObject node) =>
        node is TextBlock textBlock ? textBlock.Text
        : node is TextBox textBox ? textBox.Text
        : node is ContentControl { Content: string content } ? content
        : null;

    /// <summary>
    /// Extract returns the raw text, so callers that need a bounded display string pass it through
    /// here.
    /// </summary>
    public static string Truncate(string text) =>
        XamlMcp.Protocol.ProtocolText.TruncateDisplay(text, MaxDisplayLength);
}
