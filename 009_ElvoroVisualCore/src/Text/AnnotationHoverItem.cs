/*
 * Holds one annotation's hover-card data; Summary may be null.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Text;

public sealed record AnnotationHoverItem(string Name, string TypeName, string ColorHex, string? Summary);
