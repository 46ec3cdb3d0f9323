using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Library.Reading
{
/// <summary>
/// Builds the read-only view of a tag (<see cref="TagReadFacts"/>): its article from the trait
/// folder, its links and relationships through <see cref="StoryLinkGraphService"/>, its place in the
/// map's containment, and where it appears in the story, in reading order.
/// </summary>
public sealed class TagReadFactsProjector
{
private readonly LibraryManager _library;
private readonly StoryLinkGraphService _links;

/// <param name="recycleBin">When given, links to recycled definitions still resolve.</param>
/// <param name="map">The map whose containment gives the breadcrumbs; none gives no containment.</param>
public TagReadFactsProjector(LibraryManager library, RecycleBin? recycleBin = null, MapManager? map = null)
{
_library = library ?? throw new ArgumentNullException(nameof(library));
_links = new StoryLinkGraphService(library, recycleBin, map);
}

/// <summary>The facts of each tag, keyed by its id; a tag listed twice is projected once.</summary>
public IReadOnlyDictionary<TagId, TagReadFacts> Project(IEnumerable<BaseTag> tags)
{
ArgumentNullException.ThrowIfNull(tags);
IReadOnlyList<SceneData> scenes = StoryScenes();
var result = new Dictionary<TagId, TagReadFacts>();
foreach (BaseTag tag in tags)
{
if (!result.ContainsKey(tag.Id))
result[tag.Id] = Project(tag, scenes);
}

return result;
}

public TagReadFacts Project(BaseTag tag)
{
ArgumentNullException.ThrowIfNull(tag);
return Project(tag, StoryScenes());
}

/// <summary>
/// The article of a trait folder, depth first: a section heading per folder, and per trait a field
/// heading followed by its text, or by a placeholder when it has none. An override replaces the text
/// (and runs) of the trait at its path, the names from the root joined by '/'.
/// </summary>
public static IReadOnlyList<TagReadArticleBlock> ProjectArticle(
TraitFolder root,
IEnumerable<(string Path, string NewText, IReadOnlyList<FormatRun>? Runs)>? overrides = null)
{
ArgumentNullException.ThrowIfNull(root);
var overrideByPath = new Dictionary<string, (string NewText, IReadOnlyList<FormatRun>? Runs)>(StringComparer.Ordinal);
foreach ((string path, string newText, IReadOnlyList<FormatRun>? runs) in overrides ?? [])
overrideByPath[path] = (newText, runs);

var blocks = new List<TagReadArticleBlock>();
AppendArticle(root, depth: 0, pathPrefix: string.Empty, overrideByPath, blocks);
return blocks;
}

private TagReadFacts Project(BaseTag tag, IReadOnlyList<SceneData> scenes)
{
return new TagReadFacts(
tag.Id,
tag.Name,
tag.Type.Name,
tag.Color.BodyColor,
scenes.Count(scene => scene.PovCharacterId == tag.Id),
tag.Type.Id == DefaultTagTypes.Thread.Id,
ProjectArticle(tag.TraitFolder),
_links.Backlinks(tag.Id).Select(link => Link(link.Source)).DistinctBy(link => link.TagId).ToList(),
InitialRelationships(tag),
Groups(_links.OutgoingLinks(tag.Id), link => link.Target),
Groups(_links.Backlinks(tag.Id), link => link.Source),
Breadcrumbs(tag),
_links.ContainedLocations(tag.Id).Select(location => Link(location)).ToList(),
Appearances(tag, scenes),
Progression(tag, scenes),
tag.Images.Items.ToList());
}

private IReadOnlyList<TagReadInitialRelationship> InitialRelationships(BaseTag tag)
{
Dictionary<Guid, BaseTag> tagsById = _library.TagsById();
// A seed whose target is no longer a live tag is left out.
return tag.RelationshipStarts
.Where(seed => tagsById.ContainsKey(seed.TargetTagId))
.Select(seed => new TagReadInitialRelationship(Link(tagsById[seed.TargetTagId]), seed.StartScore))
.ToList();
}

/// <summary>One group per relationship field, in first-link order; each tag once per group.</summary>
private static IReadOnlyList<TagReadRelationshipGroup> Groups(IReadOnlyList<StoryLink> links, Func<StoryLink, BaseTag> other) =>
links
.GroupBy(link => (link.TraitKeyId, link.Label))
.Select(group => new TagReadRelationshipGroup(
group.Key.TraitKeyId,
group.Key.Label,
group.Select(other).Select(Link).DistinctBy(link => link.TagId).ToList()))
.ToList();

/// <summary>The containment trail down to the tag, the tag itself last and marked current.</summary>
private IReadOnlyList<TagReadBreadcrumb> Breadcrumbs(BaseTag tag)
{
IReadOnlyList<BaseTag> path = _links.ContainmentPath(tag.Id);
if (path.Count == 0)
return [];

var trail = path
.Where(step => step.Id != tag.Id)
.Select(step => new TagReadBreadcrumb(step.Id, step.Name, step.Type.Name, step.Color.BodyColor, false))
.ToList();
trail.Add(new TagReadBreadcrumb(tag.Id, tag.Name, tag.Type.Name, tag.Color.BodyColor, true));
return trail;
}

/// <summary>Scenes whose beats carry the tag, in reading order, with the beats that carry it.</summary>
private IReadOnlyList<TagReadAppearance> Appearances(BaseTag tag, IReadOnlyList<SceneData> scenes)
{
Dictionary<Guid, IReadOnlyList<string>> ancestors = AncestorsBySceneId();
var appearances = new List<TagReadAppearance>();
for (int index = 0; index < scenes.Count; index++)
{
SceneData scene = scenes[index];
List<string> beatTitles = scene.Beats.Items
.Where(beat => beat.Tags.Items.Any(beatTag => beatTag.Id == tag.Id))
.Select(beat => beat.Title)
.ToList();
if (beatTitles.Count == 0)
continue;

appearances.Add(new TagReadAppearance(
index,
scene.Id,
scene.Title,
ancestors.TryGetValue(scene.Id.Value, out IReadOnlyList<string>? path) ? path : [],
beatTitles));
}

return appearances;
}

/// <summary>Scenes where a beat gives the tag a thread role, in reading order.</summary>
private static IReadOnlyList<TagReadProgression> Progression(BaseTag tag, IReadOnlyList<SceneData> scenes)
{
var progression = new List<TagReadProgression>();
for (int index = 0; index < scenes.Count; index++)
{
SceneData scene = scenes[index];
List<TagReadRoleBeat> roleBeats = scene.Beats.Items
.SelectMany(beat => beat.Shifts.Items
.Where(shift => shift.TagId == tag.Id && shift.Role is not null)
.Select(shift => new TagReadRoleBeat(beat.Title, shift.Role!.Value)))
.ToList();
if (roleBeats.Count > 0)
progression.Add(new TagReadProgression(index, scene.Id, scene.Title, roleBeats));
}

return progression;
}

private IReadOnlyList<SceneData> StoryScenes() =>
SceneTreeTraversal.Scenes(_library.StoryScenePosition);

/// <summary>The folder names above each story scene, outermost first.</summary>
private Dictionary<Guid, IReadOnlyList<string>> AncestorsBySceneId()
{
var result = new Dictionary<Guid, IReadOnlyList<string>>();
foreach (SceneTreeVisit visit in SceneTreeTraversal.Traverse(_library.StoryScenePosition))
{
if (visit.IsScene && visit.Scene is { } scene)
result.TryAdd(scene.Id.Value, visit.Path);
}

return result;
}

private static TagReadLink Link(BaseTag tag) =>
new(tag.Id, tag.Name, tag.Type.Name, tag.Color.BodyColor);

private static void AppendArticle(
TraitFolder folder,
int depth,
string pathPrefix,
IReadOnlyDictionary<string, (string NewText, IReadOnlyList<FormatRun>? Runs)> overrides,
List<TagReadArticleBlock> blocks)
{
foreach (var item in folder.Items.Items)
{
string path = pathPrefix.Length == 0 ? item.Name : pathPrefix + "/" + item.Name;
switch (item)
{
case TraitFolder child:
// Root-level sections are set apart from the one before them.
if (depth == 0 && blocks.Count > 0)
blocks.Add(Block(TagReadArticleBlockKind.Divider, string.Empty, depth));
blocks.Add(Block(TagReadArticleBlockKind.SectionHeading, child.Name, depth));
AppendArticle(child, depth + 1, path, overrides, blocks);
break;
case Trait trait:
blocks.Add(Block(TagReadArticleBlockKind.FieldHeading, trait.Name, depth));
(string text, IReadOnlyList<FormatRun> runs) = overrides.TryGetValue(path, out var replacement)
? (replacement.NewText, replacement.Runs ?? [])
: (trait.DisplayText, FormatSpanConverter.ToRuns(trait.Formats.Items));
if (string.IsNullOrWhiteSpace(text))
{
blocks.Add(Block(TagReadArticleBlockKind.Placeholder, trait.Key.PlaceholderText, depth));
break;
}

blocks.Add(new TagReadArticleBlock(
TagReadArticleBlockKind.Body,
text,
depth,
runs,
trait.Annotations.Items
.Where(annotation => annotation.TagId is not null && annotation.Start + annotation.Length <= text.Length)
.Select(annotation => new TagReadAnnotation(annotation.TagId!.Value, annotation.Start, annotation.Length))
.ToList(),
trait.Images.Items.ToList()));
break;
}
}
}

private static TagReadArticleBlock Block(TagReadArticleBlockKind kind, string text, int depth) =>
new(kind, text, depth, [], [], []);
}
}
