using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Map;

namespace Elvoro.AvaloniaUI.Map.Canvas.Layers;

/// <summary>
/// The result of hit-testing a point on the Map surface. It holds the map point at the hit and the bucket tag the point
/// lands on, if any. It also holds the bucket's optional overflow rim.
/// </summary>
/// <param name="Location">The map point at the hit.</param>
/// <param name="Subject">The bucket tag it lands on, else <see langword="null"/>.</param>
/// <param name="Overflow">The bucket's overflow rim, else <see langword="null"/> when there is no rim.</param>
internal readonly record struct MapSurfaceHit(LocationPoint Location, BaseTag? Subject, (double X, double Y, string? Tag)? Overflow);
