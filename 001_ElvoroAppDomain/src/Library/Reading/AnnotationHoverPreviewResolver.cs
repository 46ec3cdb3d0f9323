/*
 * Builds a hover-card preview for an annotation that points at a tag or a background note. It
 * looks in the live registry or library first, then in the optional recycle bin. A tag id takes
 * precedence when both ids are set, and a missing item or no id yields null.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Library.Reading
{
public static class AnnotationHoverPreviewResolver
{
public static AnnotationHoverItem? Resolve(
TagRegistry registry,
LibraryManager? libraryManager,
TagId? tagId,
BackgroundNoteId? noteId,
RecycleBin? libraryRecycleBin = null)
{
ArgumentNullException.ThrowIfNull(registry);

if (tagId is { } resolvedTagId)
{
// Live tags are searched before the recycle bin, so a tag found in both resolves to the live copy.
BaseTag? tag = registry.Tags.Items
.FirstOrDefault(candidate => candidate.Id == resolvedTagId)
?? libraryRecycleBin?.Items.Items.OfType<BaseTag>()
.FirstOrDefault(candidate => candidate.Id == resolvedTagId);
if (tag is null)
{
return null;
}

var blocks = TagReadFactsProjector.ProjectArticle(tag.TraitFolder);
// Only the first body block with non-blank text becomes the summary line; body stays null when no
// such block exists.
var body = blocks
.Where(block => block.Kind == TagReadArticleBlockKind.Body && !string.IsNullOrWhiteSpace(block.Text))
.Select(block => AnnotationHoverCardComposer.SummaryLine(block.Text!))
.FirstOrDefault();
return new AnnotationHoverItem(tag.Name, tag.Type.Name, tag.Color.BodyColor, body);
}

if (noteId is { } resolvedNoteId)
{
var note = libraryManager?.FindBackgroundNote(resolvedNoteId)
?? libraryRecycleBin?.Items.Items.OfType<BackgroundNote>()
.FirstOrDefault(candidate => candidate.Id == resolvedNoteId);
if (note is null)
{
return null;
}

// Notes have no type name or colour, so both are passed as null.
var body = note.Draft.HasProse ? AnnotationHoverCardComposer.SummaryLine(note.Draft.Text) : null;
return new AnnotationHoverItem(note.Title, null, null, body);
}

return null;
}
}
}
