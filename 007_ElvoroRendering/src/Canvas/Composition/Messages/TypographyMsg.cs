/*
 * A message record carrying one font family string, with no validation.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record TypographyMsg(string FontFamily);
