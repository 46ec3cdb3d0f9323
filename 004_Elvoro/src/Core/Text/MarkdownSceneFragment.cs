/*
 * A scene's title and text, together with its format runs.
 */
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public sealed record MarkdownSceneFragment(
    string Title,
    string Text,
    IReadOnlyList<FormatRun> Runs);
