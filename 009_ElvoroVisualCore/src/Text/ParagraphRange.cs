/*
 * Content span with exclusive End; Length is End minus Start.
 */
namespace Elvoro.VisualCore.Text;

public readonly record struct ParagraphRange(int Start, int End)
{
    public int Length => End - Start;
}
