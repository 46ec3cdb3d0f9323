/*
 * Records drawing once into a picture in world coordinates, then replays it under a
 * translate-and-scale transform on each draw. This lets panning or zooming skip the recording
 * callback. While a picture is cached, the bounds passed to later draws are ignored, so callers
 * must call Invalidate when the content changes.
 */
using SkiaSharp;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

/// <summary>
/// Retains a world-sized recorded Skia picture until its provider invalidates it.
/// </summary>
internal sealed class StaticPictureCache
{
	private SKPicture? _picture;

	public void Invalidate()
	{
		_picture?.Dispose();
		_picture = null;
	}

	public void Draw(
		SKCanvas canvas,
		Rect worldBounds,
		double offsetX,
		double offsetY,
		double scale,
		Action<SKCanvas> record)
	{
		if (!TryEnsure(worldBounds, record, out var picture)) return;
		Replay(canvas, picture, offsetX, offsetY, scale);
	}

	private bool TryEnsure(
		Rect worldBounds,
		Action<SKCanvas> record,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SKPicture? picture)
	{
		// A cached picture is returned even if worldBounds has changed since it was recorded.
		if (_picture is not null)
		{
			picture = _picture;
			return true;
		}
		// Empty bounds record nothing and leave the cache empty, so the next Draw tries again.
		if (worldBounds.Width <= 0 || worldBounds.Height <= 0)
		{
			picture = null;
			return false;
		}
		using var recorder = new SKPictureRecorder();
		var bounds = new SKRect(
			(float)worldBounds.Left, (float)worldBounds.Top,
			(float)worldBounds.Right, (float)worldBounds.Bottom);
		// The callback draws onto the recorder's canvas, whose cull rectangle is the world bounds.
		record(recorder.BeginRecording(bounds));
		_picture = recorder.EndRecording();
		picture = _picture;
		return true;
	}

	public static void Replay(
		SKCanvas canvas,
		SKPicture picture,
		double offsetX,
		double offsetY,
		double scale)
	{
		// Save and RestoreToCount keep this transform from leaking into later drawing. Because the
		// translate is applied before the scale, a world point x lands at offsetX + scale·x. With
		// an offset of 10 and a scale of 2, world 5 lands at 20.
		var saved = canvas.Save();
		canvas.Translate((float)offsetX, (float)offsetY);
		canvas.Scale((float)scale);
		canvas.DrawPicture(picture);
		canvas.RestoreToCount(saved);
	}
}
