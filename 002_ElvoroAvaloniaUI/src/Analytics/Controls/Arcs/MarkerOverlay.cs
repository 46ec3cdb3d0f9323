using Avalonia.Media;
using Elvoro.AppDomain.Beats;

namespace Elvoro.AvaloniaUI.Analytics.Controls.Arcs;

/// <summary>
/// A named marker placed at a scene index, with its colour and the optional source marker.
/// </summary>
public sealed record MarkerOverlay(string Name, int SceneIndex, Color Color, Marker? Marker = null);
