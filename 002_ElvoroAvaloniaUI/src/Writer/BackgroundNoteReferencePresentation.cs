/*
 * Mirrors one background note into bindable properties: its title, draft text, formatting runs,
 * annotation spans and images. Refresh copies these from the note. The constructor runs it once,
 * and it must run again before later changes to the note show up. Hover previews for annotated
 * spans are resolved on demand through the library manager, which also receives the optional
 * recycle bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Writer;

/// <summary>
/// Shared presentation for one background-note reference.
/// </summary>
public sealed partial class BackgroundNoteReferencePresentation : ObservableObject
{
    private readonly Elvoro.AppDomain.Library.Background.BackgroundNote _note;
    private readonly LibraryManager _libraryManager;
    private readonly AppDomain.Project.RecycleBin? _libraryRecycleBin;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _text = string.Empty;
    [ObservableProperty] private IReadOnlyList<VisualCore.Text.FormatRun> _runs = Array.Empty<VisualCore.Text.FormatRun>();
    [ObservableProperty] private IReadOnlyList<AnnotationHoverSpan> _annotations = Array.Empty<AnnotationHoverSpan>();
    /// <summary>
    /// Setting Images also raises change notifications for HasImages, ImageCount and
    /// ImageCountText, since those are computed from it and store nothing themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImages), nameof(ImageCount), nameof(ImageCountText))]
    private IReadOnlyList<AppDomain.GlobalSupport.Structures.ImageAsset> _images =
        Array.Empty<AppDomain.GlobalSupport.Structures.ImageAsset>();

    internal BackgroundNoteReferencePresentation(
        Elvoro.AppDomain.Library.Background.BackgroundNote note,
        LibraryManager libraryManager,
        AppDomain.Project.RecycleBin? libraryRecycleBin = null)
    {
        _note = note ?? throw new ArgumentNullException(nameof(note));
        _libraryManager = libraryManager ?? throw new ArgumentNullException(nameof(libraryManager));
        // May stay null; it is only forwarded to the preview resolver.
        _libraryRecycleBin = libraryRecycleBin;
        // Without this call every property would keep its empty default until Refresh is called.
        Refresh();
    }

    public Guid Id => _note.Id.Value;
    public bool HasImages => Images.Count > 0;
    public int ImageCount => Images.Count;

    /// <summary>The image drawer's count: "1 image", "3 images".</summary>
    public string ImageCountText => ImageCount == 1 ? "1 image" : $"{ImageCount} images";

    /// <summary>
    /// Same resolver as a delegate over raw guids, for views that pass tag and note ids separately.
    /// </summary>
    public Func<Guid?, Guid?, AnnotationHoverItem?> ResolveAnnotationPreview => ResolveAnnotationPreviewCore;

    /// <summary>The hover preview for one annotated span of the note's text, as the text view asks for it.</summary>
    public Func<AnnotationHoverSpan, object?> AnnotationPreviewResolver =>
        span => ResolveAnnotationPreviewCore(span.TagId, span.NoteId);

    private AnnotationHoverItem? ResolveAnnotationPreviewCore(Guid? tagId, Guid? noteId)
    {
        // Each guid is wrapped in its typed id only when present, so a span with only a tag passes
        // null for the note, and the reverse.
        return AppDomain.Library.Reading.AnnotationHoverPreviewResolver.Resolve(
            _libraryManager.Registry,
            _libraryManager,
            tagId is { } t ? new Core.Ids.TagId(t) : null,
            noteId is { } n ? new Core.Ids.BackgroundNoteId(n) : null,
            _libraryRecycleBin);
    }

    internal void Refresh()
    {
        Title = _note.Title;
        Text = _note.Draft.Text;
        Runs = Elvoro.AppDomain.Text.Formatting.FormatSpanConverter.ToRuns(_note.Draft.Formats.Items);
        // Each annotation becomes a span with its start, length and the raw guids of its optional
        // tag and note. ToArray builds a new array, so the bound list is separate from the draft's
        // collection.
        Annotations = _note.Draft.Annotations.Items.Select(a => new AnnotationHoverSpan(
            a.Start,
            a.Length,
            a.TagId?.Value,
            a.NoteId?.Value)).ToArray();
        // A fresh array differs from the previous one, so each Refresh raises change notifications
        // for the image properties.
        Images = _note.Images.Items.ToArray();
    }
}
