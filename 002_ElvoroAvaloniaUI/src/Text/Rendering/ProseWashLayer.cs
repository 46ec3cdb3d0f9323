/*
 * Attaches a wash background renderer, fed by the given provider, to a prose editor when
 * constructed; null arguments throw.
 */
using Elvoro.AvaloniaUI.Text.Editor;

namespace Elvoro.AvaloniaUI.Text.Rendering;

public sealed class ProseWashLayer
{
    public ProseWashLayer(ProseEditor editor, Func<IReadOnlyList<ProseWashSpan>> washes)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(washes);

        editor.AddBackgroundRenderer(new ProseWashBackgroundRenderer(washes));
    }
}
