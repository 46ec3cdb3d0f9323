using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Assets;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Support;

// Admits an existing file into the project's assets (copy-in; "import into project" is deliberate) via the shared
// intake, and reports back the asset — or null when no project root exists to import into (the caller's hook for
// prompting to save the project first; nothing is copied and no path is recorded in that case) or the import is refused.
public static class AssetImportService
{
    public static async Task<ImageAsset?> ImportFromFileAsync(TopLevel? topLevel, string? projectRoot, AssetKind kind, Action? onNoProjectRoot = null, bool referenceInPlaceWhenNoRoot = false, string? title = null, IReadOnlyList<FilePickerFileType>? fileTypeFilter = null, IStatusNotificationService? statusNotifications = null)
    {
        var provider = topLevel?.StorageProvider;
        if (provider is null)
            return null;

        // Single-select picker; an explicit title or filter from the caller wins over the
        // kind-based defaults.
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title ?? (kind == AssetKind.Icon ? "Import icon" : "Import image"),
            AllowMultiple = false,
            FileTypeFilter = fileTypeFilter ?? [PickerFileTypes.IconsAndImages]
        });
        // An empty result means the picker was cancelled; nothing is imported and no warning is
        // raised.
        if (files.Count == 0)
            return null;

        // A scene picture with no project behind it yet can still be referenced in place (its source location then holds
        // it, for as long as the operator keeps that file) rather than copied.
        return await ImportStorageFileAsync(files[0], projectRoot, kind, onNoProjectRoot, referenceInPlaceWhenNoRoot, statusNotifications);
    }

    // Bulk import for a new image set ("a folder of icons" → one set with N links): multi-select, every file admitted
    // through the shared intake. A root-less project simply imports nothing here — a set needs a project to live in, so
    // the caller's onNoProjectRoot hook (prompt to save) is called instead.
    public static async Task<IReadOnlyList<ImageAsset>> ImportFilesAsync(TopLevel? topLevel, string? projectRoot, AssetKind kind, Action? onNoProjectRoot = null, IStatusNotificationService? statusNotifications = null)
    {
        var provider = topLevel?.StorageProvider;
        if (provider is null)
            return [];

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = kind == AssetKind.Icon ? "Import icon set" : "Import images",
            AllowMultiple = true,
            FileTypeFilter = [PickerFileTypes.IconsAndImages]
        });

        // Files are admitted one at a time in picker order; a refused file is dropped from the
        // result, not reported as a failure of the whole batch.
        var imported = new List<ImageAsset>(files.Count);
        foreach (var file in files)
        {
            // With no project root every file calls onNoProjectRoot, so a multi-file pick can call
            // the hook once per file.
            var asset = await ImportStorageFileAsync(file, projectRoot, kind, onNoProjectRoot, statusNotifications: statusNotifications);
            if (asset is not null)
                imported.Add(asset);
        }

        return imported;
    }

    public static async Task<ImageAsset?> ImportStorageFileAsync(IStorageFile file, string? projectRoot, AssetKind kind, Action? onNoProjectRoot = null, bool referenceInPlaceWhenNoRoot = false, IStatusNotificationService? statusNotifications = null)
    {
        ArgumentNullException.ThrowIfNull(file);

        // No project root yet (a draft project, never saved): the operator is prompted to save once; the art is
        // either referenced in place (scene pictures — the source location holds the file for now) or not admitted
        // (icons/sets — nothing illegible gets recorded).
        if (string.IsNullOrEmpty(projectRoot))
        {
            // Only callers that opt in may reference a file in place; everyone else gets the save
            // prompt and a null asset.
            if (!referenceInPlaceWhenNoRoot)
            {
                onNoProjectRoot?.Invoke();
                return null;
            }

            var localPath = file.TryGetLocalPath();
            if (string.IsNullOrEmpty(localPath)) // a non-local source (content URI) — no raw path to reference
                return null;

            // Referenced in place still gets read — a truncated/corrupt/misnamed file is told in this same warning,
            // not next launch when nothing can reload it.
            try
            {
                // The vector flag is decided by the .svg extension alone, so a misnamed file is
                // caught by the admission read below, not here.
                var referencedVector = Path.GetExtension(localPath).Equals(".svg", StringComparison.OrdinalIgnoreCase);
                var (referencedWidth, referencedHeight) = RasterMediaAdmission.RequireAdmissible(localPath, referencedVector);
                return new ImageAsset(AssetId.New()) { LocalPath = localPath, IsVector = referencedVector, Width = referencedWidth, Height = referencedHeight };
            }
            catch (Exception)
            {
                statusNotifications?.Warn(ImportFailedWarning);
                return null;
            }
        }

        // With a project root the file is copied in through the shared intake; any read or intake
        // failure ends in the same warning and a null asset.
        try
        {
            await using var source = await file.OpenReadAsync();
            return await new AssetIntakeStore().ImportAsync(source, file.Name, kind);
        }
        catch (Exception)
        {
            statusNotifications?.Warn(ImportFailedWarning);
            return null;
        }
    }

    // Glyph counterpart to ImportFromFileAsync: an image set's "new icon" control (empty art, or its "another icon…"
    // slot while the set is un-exhausted) defers to the glyph catalog, and only on a pick does it emit one ordinary icon
    // asset — the glyph rendered once, at generation, into a standalone SVG filed through the same intake. Cancelled
    // (null in, null out) asks nothing and emits nothing; an unknown key or root-less project also reports nothing.
    public static Task<ImageAsset?> ImportGlyphPickAsync(AssetPick pick, string? projectRoot, Action? onNoProjectRoot = null, IStatusNotificationService? statusNotifications = null)
    {
        ArgumentNullException.ThrowIfNull(pick);

        // A pick with no glyph key is a cancel: a completed null task, with no prompt and no
        // warning.
        return pick.GlyphKey is not { } key
            ? Task.FromResult<ImageAsset?>(null)
            : ImportGlyphAsync(key, projectRoot, onNoProjectRoot, Shared.Media.Phosphor.PhosphorGlyphs.ParseWeight(pick.GlyphWeight), GlyphColor(pick.GlyphColorHex), statusNotifications);
    }

    // A catalog color hex ("#C0392B") → an SKColor for the generated glyph; absent/garbage → null (the fill's own
    // default).
    private static SKColor? GlyphColor(string? colorHex)
        => !string.IsNullOrWhiteSpace(colorHex) && SKColor.TryParse(colorHex, out var color) ? color : null;

    // The glyph's paths, fit to the intake's canonical square and filled in a neutral warm gray (a symbol carries its
    // meaning by shape; the generated file is plain scene art until the operator colors it — currentColor has no CSS
    // context to resolve against in an <img>-decoded SVG, so it renders black otherwise). No project root prompts to
    // save once (matching ImportStorageFileAsync's reasoning); an unknown key reports nothing. The filename is stable
    // per glyph, so a glyph picked across several empty controls dedups onto one file at save.
    public static async Task<ImageAsset?> ImportGlyphAsync(string glyphKey, string? projectRoot, Action? onNoProjectRoot = null, PhosphorWeight weight = PhosphorWeight.Regular, SKColor? color = null, IStatusNotificationService? statusNotifications = null)
    {
        // An unknown key returns null before the root check, so it never prompts to save.
        if (PhosphorGlyphs.Glyph(glyphKey) is not { } pathData)
            return null;

        if (string.IsNullOrEmpty(projectRoot))
        {
            onNoProjectRoot?.Invoke();
            return null;
        }

        try
        {
            // Glyph outlines are produced at a fixed size of 209.92 with no scaling or skew, then
            // centered on the 256 canvas below.
            using var font = new SKFont(PhosphorGlyphs.SkiaTypeface(weight), 209.92f, 1f, 0f);
            var glyphs = font.GetGlyphs(pathData);
            // Glyph id 0 is the typeface's missing-glyph slot; it is treated as no glyph, not
            // drawn.
            if (glyphs.Length == 0 || glyphs[0] == 0)
                return null;

            using var glyphPath = font.GetGlyphPath(glyphs[0]);
            if (glyphPath is null || glyphPath.IsEmpty)
                return null;

            var bounds = glyphPath.Bounds;
            var fitted = glyphPath;
            // Only a translation is applied: the bounds' center moves to (128, 128). For example,
            // bounds of width 200 starting at left 10 shift x by (256 - 200) / 2 - 10 = 18.
            fitted.Transform(SKMatrix.CreateTranslation((256f - bounds.Width) / 2f - bounds.Left, (256f - bounds.Height) / 2f - bounds.Top));

            var fill = color ?? DefaultGlyphColor;
            // Alpha is dropped; the SVG fill is always opaque RGB.
            var hex = $"#{fill.Red:X2}{fill.Green:X2}{fill.Blue:X2}";
            var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 256 256\">" +
                      $"<path fill=\"{hex}\" d=\"{fitted.ToSvgPathData()}\"/></svg>";

            using var source = new MemoryStream(Encoding.UTF8.GetBytes(svg));
            // The filename comes from the glyph key alone, not weight or color, so different
            // weights of one glyph share a name.
            return await new AssetIntakeStore().ImportAsync(source, $"{glyphKey}.svg", AssetKind.Icon);
        }
        catch (Exception)
        {
            statusNotifications?.Warn(ImportFailedWarning);
            return null;
        }
    }

    // The extended-bookshelf "import" image-admission warning. Scene pictures and icons/sets share these import paths
    // until the pic/icn graphs split, so the same wording travels with both — at the same site, so it survives the
    // split unchanged. Not a corrupt-save degradation (wrong-kind is the admission pass's own contract) and not a
    // launch-session read gap — the session is healthy; this one import gesture failed — so it warns, not degrades.
    private const string ImportFailedWarning = "Elvoro couldn't import that file. It may be corrupted, or not a supported image.";

    /// <summary>
    /// The neutral warm gray used when the pick carries no usable color.
    /// </summary>
    private static readonly SKColor DefaultGlyphColor = SKColor.Parse("#C9BCA6");
}
