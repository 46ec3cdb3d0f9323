/*
 * Builds the snippet layer's themed brushes, image store and picture cache, and hooks theme
 * updates only while the layer is attached to the visual tree. Every selection-derived brush
 * resolves the same canvas selection accent and differs only in alpha, while the text brushes come
 * from a luminance-ordered pair. The file also provides z-order checks and shifts for snippets and
 * background elements, shared cursors and dash styles, snap result records, and the clipboard
 * payload records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Color;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

internal sealed partial class SnippetLayer : Elvoro.AvaloniaUI.Canvas.CanvasLayer
{
	public SnippetLayer()
	{
		// The brush set receives InvalidateVisual as its callback, so every brush registered below
		// is tied to this layer's repaint.
		_theme = new ThemedBrushSet(InvalidateVisual);
		// The alpha values scale the accent's opacity. For example, 0xDC is 220/255, about 86%,
		// for the accent, and 0x37 is 55/255, about 22%, for the rubber-band fill.
		AccentBrush = _theme.Register(static () => SampleCanvasSelectionDerived(0xDC));
		RubberFillBrush = _theme.Register(static () => SampleCanvasSelectionDerived(0x37));
		RubberBorderBrush = _theme.Register(static () => SampleCanvasSelectionDerived(0xE6));
		SelectionBrush = _theme.Register(() =>
			ThemeResources.ResolveColor(ThemeKeyCanvasSelectionAccentColor, SnippetThemeFallbacks.AccentDerived));
		HandleFillBrush = _theme.Register(() =>
			ThemeResources.ResolveColor(ThemeKeySnippetHandleFillColor, SnippetThemeFallbacks.HandleFill));
		HandleBorderBrush = _theme.Register(static () => SampleCanvasSelectionDerived(0xFF));
		PlaceGhostBrush = _theme.Register(static () => SampleCanvasSelectionDerived(0x66));
		HoverGlowBrush = _theme.Register(static () => SampleCanvasSelectionDerived(0x50));
		SnippetTextLightBrush = _theme.Register(static () => SampleSnippetTextPair().light);
		SnippetTextDarkBrush = _theme.Register(static () => SampleSnippetTextPair().dark);

		_imageStore = new CanvasImageStore();
		_pictureCache = new CompositorPictureCache();
		// The subscription is made once per instance, and no matching removal appears in this
		// file.
		_imageStore.ImageDecoded += OnImageDecoded;
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Attaching here and detaching in OnDetachedFromVisualTree keeps theme tracking and the
		// AppThemeChanged handler limited to the time the layer is in the visual tree.
		_theme.Attach();
		ThemeEvents.AppThemeChanged += OnThemeChangedRebakeCompositor;
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		_theme.Detach();
		ThemeEvents.AppThemeChanged -= OnThemeChangedRebakeCompositor;
		// Detaching also releases the cached images, so a later reattach starts with an empty
		// cache.
		DisposeImageCache();
	}

	private void OnThemeChangedRebakeCompositor()
	{
		// The compositor is rebaked only when it is active, so a theme change costs nothing while
		// it is off.
		if (CompositorActive)
			RefreshCompositor();
	}

	// Canvas selection accent at the given alpha.
	private static Color SampleCanvasSelectionDerived(byte alpha) =>
		ThemeResources.ResolveColor(ThemeKeyCanvasSelectionAccentColor, SnippetThemeFallbacks.AccentDerived)
			.WithAlpha(alpha);

	internal static (Color light, Color dark) SampleSnippetTextPair()
	{
		// Both colors resolve with their own fallback when the theme key is absent.
		var primary = ThemeResources.ResolveColor(ThemeKeyTextFillPrimaryColor, SnippetThemeFallbacks.TextLight);
		var inverse = ThemeResources.ResolveColor(ThemeKeyTextFillInverseColor, SnippetThemeFallbacks.TextDark);
		double primaryLum = ColorContrastEngine.RelativeLuminance(primary.R / 255.0, primary.G / 255.0, primary.B / 255.0);
		double inverseLum = ColorContrastEngine.RelativeLuminance(inverse.R / 255.0, inverse.G / 255.0, inverse.B / 255.0);
		// The brighter color always becomes "light". A white primary (luminance 1.0) with a black
		// inverse (0.0) gives (primary, inverse), and a dark primary in a light theme swaps the
		// pair.
		return primaryLum >= inverseLum ? (primary, inverse) : (inverse, primary);
	}

	public bool CanShiftSnippetZOrder(Snippet snippet, Elvoro.Core.Structures.ZOrderAction action)
	{
		// Snippets are ranked by ascending ZIndex. A snippet that is not on the board gets index
		// -1, which makes the result false.
		var ordered = Corkboard.GetAllSnippets().OrderBy(candidate => candidate.ZIndex).ToList();
		int index = ordered.IndexOf(snippet);
		return index >= 0 && !Elvoro.Core.Structures.ZOrderMath.IsAtExtreme(index, ordered.Count, action);
	}

	public void ShiftSnippetZOrder(Snippet snippet, Elvoro.Core.Structures.ZOrderAction action)
		=> ExecuteAndRefresh(new Elvoro.Commands.AppDomain.Snippets.ShiftSnippetZIndexCommand(() => Corkboard, snippet.Id.Value, action));

	public bool CanShiftBackgroundZOrder(CorkboardBackgroundElement element, Elvoro.Core.Structures.ZOrderAction action)
	{
		// Background elements are ranked only against others of the same Kind and in list order,
		// not by a z value.
		var ordered = Corkboard.BackgroundElements
			.Where(candidate => candidate.Kind == element.Kind)
			.ToList();
		int index = ordered.IndexOf(element);
		return index >= 0 && !Elvoro.Core.Structures.ZOrderMath.IsAtExtreme(index, ordered.Count, action);
	}

	public void ShiftBackgroundZOrder(CorkboardBackgroundElement element, Elvoro.Core.Structures.ZOrderAction action)
		=> ExecuteAndRefresh(new Elvoro.Commands.AppDomain.Snippets.ShiftBackgroundElementCommand(() => Corkboard, element.Id, action));

	/// <summary>
	/// This color is used when a snippet has no usable color of its own; it holds two hex shades.
	/// </summary>
	private static readonly ItemColor FallbackSnippetColor =
		new ItemColor("#2e5c8a", "#5b8ac0");

	/// <summary>
	/// Snap kinds are listed with Middle first, then Start, then End.
	/// </summary>
	private static readonly MoveSnapKind[] MoveSnapKindValues =
		[MoveSnapKind.Middle, MoveSnapKind.Start, MoveSnapKind.End];

	// Cursors — one per resize handle role.
	private static readonly Avalonia.Input.Cursor CursorTopLeftCorner =
		new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.TopLeftCorner);
	private static readonly Avalonia.Input.Cursor CursorTopRightCorner =
		new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.TopRightCorner);
	private static readonly Avalonia.Input.Cursor CursorSizeWestEast =
		new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeWestEast);
	private static readonly Avalonia.Input.Cursor CursorSizeNorthSouth =
		new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeNorthSouth);
	internal static readonly Avalonia.Input.Cursor CrosshairCursor =
		new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross);

	// Dash patterns in logical pixels: 6/3 for links, 4/3 for ghosts.
	private static readonly Avalonia.Media.DashStyle DashedLink =
		new Avalonia.Media.DashStyle(new[] { 6.0, 3.0 }, 0);
	private static readonly Avalonia.Media.DashStyle DashedGhost =
		new Avalonia.Media.DashStyle(new[] { 4.0, 3.0 }, 0);

	/// <summary>
	/// This record notes which dimensions of the active rectangle match its neighbor's during a
	/// background resize snap.
	/// </summary>
	private readonly record struct BackgroundSizeSnap(Rect Active, Rect Neighbor, bool MatchWidth, bool MatchHeight);
	/// <summary>
	/// Each axis has an optional neighbor and guide coordinate, and null means no alignment on that
	/// axis.
	/// </summary>
	private readonly record struct BackgroundAlignmentSnap(Rect Active, Rect? HorizontalNeighbor, Rect? VerticalNeighbor, int? GuideX, int? GuideY);

	// Clipboard payload.
	private sealed record CorkboardClipboard(
		IReadOnlyList<ClipboardSnippet> Snippets,
		IReadOnlyList<ClipboardBackground> Backgrounds,
		IReadOnlyList<ClipboardConnection> Connections);

	private sealed partial record ClipboardSnippet(Guid SourceId, string Text, ItemColor Color,
		Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset Image, Rect Bounds, long ZIndex);
	/// <summary>
	/// This accessor returns the same manager that the z-order and command code reads through
	/// Corkboard.
	/// </summary>
	private Elvoro.AppDomain.Corkboard.CorkboardManager GetCorkboard() => Corkboard;
}
