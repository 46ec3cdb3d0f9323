/*
 * Builds the ranked Quick Open result list by walking the active workspace's scenes, the
 * background note tree, library tags and traits, assets and a fixed command table. Each source is
 * gated by its filter flag. Each candidate is scored against the trimmed query through the local
 * Add helper, and candidates that match no string are dropped. Trait-link queries parsed from the
 * same text add tag results carrying the matcher's own score. All candidates are sorted by
 * ascending score with stable tie-breaks and then cut to the cap.
 */
using System.Security.Cryptography;
using System.Text;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Text;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AvaloniaUI.Shell.QuickOpen;

public static class QuickOpenSearch
{
    /// <summary>
    /// The cap is applied only after every source has been scored and sorted, so it keeps the best
    /// 40 overall rather than the first 40 found.
    /// </summary>
    private const int MaxResults = 40;

    /// <summary>
    /// Id is reused both as the CommandKey on the result and as the seed for StableCommandId.
    /// Category becomes the result's context text.
    /// </summary>
    private static readonly (string Id, string Name, string Category)[] Commands =
    {
        ("workspace", "Go to Workspace", "Navigation"),
        ("corkboard", "Go to Corkboard", "Navigation"),
        ("library", "Go to Library", "Navigation"),
        ("map", "Go to Map", "Navigation"),
        ("analytics", "Go to Analysis", "Navigation"),
        ("beta", "Go to Beta Reading", "Navigation")
    };

    /// <summary>Build the ranked result set for one imperative Quick Open query.</summary>
    public static IReadOnlyList<QuickOpenResultViewModel> Build(ProjectManager project, string rawQuery, QuickOpenFilter filters)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A null query becomes empty. An empty query makes BestScore return int.MaxValue, so every
        // Add call drops its result.
        string query = (rawQuery ?? string.Empty).Trim();
        var candidates = new List<(QuickOpenResultViewModel Result, int Score)>();
        // The first argument is what gets shown; the rest are what gets searched, with the best
        // score across them kept. This lets a beat be found by its scene's title.
        void Add(QuickOpenResultViewModel result, params string[] searchable)
        {
            int score = BestScore(query, searchable);
            if (score < int.MaxValue) candidates.Add((result, score));
        }

        // Visits without a scene are skipped. The path text is rooted at the workspace name.
        foreach (SceneTreeVisit sceneVisit in SceneTreeTraversal.Traverse(project.ActiveWorkspace.StoryScenePosition).Where(item => item.Scene is not null))
        {
            var scene = sceneVisit.Scene!;
            string path = PathText(sceneVisit.Path, project.ActiveWorkspace.Name);
            if (filters.HasFlag(QuickOpenFilter.Scenes))
                Add(new(scene.Id.Value, scene.Title, QuickOpenResultKind.Scene, path), scene.Title);
            if (filters.HasFlag(QuickOpenFilter.Plans))
                foreach (var beat in scene.Beats.Items)
                    Add(new(beat.Id.Value, EmptyFallback(beat.Title, "Untitled beat"), QuickOpenResultKind.Plan, $"{scene.Title} · {path}", scene.Id.Value, QuickOpenOwnerKind.Scene), beat.Title, beat.Description, scene.Title);
            if (filters.HasFlag(QuickOpenFilter.Comments))
                foreach (var comment in scene.Draft.Comments.Items)
                    Add(new(comment.Id.Value, EmptyFallback(comment.Body, "Empty comment"), QuickOpenResultKind.Comment, $"Scene · {scene.Title} · {path}", scene.Id.Value, QuickOpenOwnerKind.Scene), comment.Body, scene.Title);
            // Scene notes reuse the scene's id as both result id and owner id. Blank notes are not
            // offered.
            if (filters.HasFlag(QuickOpenFilter.SceneNotes) && !string.IsNullOrWhiteSpace(scene.Notes))
                Add(new(scene.Id.Value, scene.Notes, QuickOpenResultKind.SceneNote, $"Scene · {scene.Title} · {path}", scene.Id.Value, QuickOpenOwnerKind.Scene), scene.Notes, scene.Title);
        }

        var library = project.LibraryManager;
        // The tree is walked when either flag is set, because note comments also require visiting
        // every note.
        if (filters.HasFlag(QuickOpenFilter.BackgroundNotes) || filters.HasFlag(QuickOpenFilter.Comments))
            WalkNotes(library.BackgroundNoteRoot, Array.Empty<string>(), (note, path) =>
            {
                // For example, path ["Places", "Cities"] gives "Background Notes › Places ›
                // Cities".
                string parent = PathText(path, "Background Notes");
                if (filters.HasFlag(QuickOpenFilter.BackgroundNotes))
                    Add(new(note.Id.Value, note.Title, QuickOpenResultKind.BackgroundNote, parent), note.Title);
                if (filters.HasFlag(QuickOpenFilter.Comments))
                    foreach (var comment in note.Draft.Comments.Items)
                        Add(new(comment.Id.Value, EmptyFallback(comment.Body, "Empty comment"), QuickOpenResultKind.Comment, $"Background note · {note.Title} · {parent}", note.Id.Value, QuickOpenOwnerKind.BackgroundNote), comment.Body, note.Title);
            });

        foreach (var tag in library.Registry.Tags.Items)
        {
            if (filters.HasFlag(QuickOpenFilter.Tags))
                Add(new(tag.Id.Value, tag.Name, QuickOpenResultKind.Tag, tag.Type.Name,
                    IconAsset: tag.Icon ?? tag.Type.IconAsset,
                    IconGlyphOverride: TagIconLadder.Glyph(tag),
                    IconWeightOverride: TagIconLadder.Weight(tag),
                    IconColorHex: TagIconLadder.HasAuthoredGlyph(tag) ? TagIconLadder.ColorHex(tag) : null), tag.Name, tag.Type.Name);

            if (filters.HasFlag(QuickOpenFilter.Traits))
                foreach (var trait in tag.TraitFolder.GetAllTraits())
                    Add(new(trait.Id.Value, $"{trait.Key.Name}: {EmptyFallback(trait.DisplayText, "Empty")}", QuickOpenResultKind.Trait, $"{tag.Name} · {tag.Type.Name}", tag.Id.Value, QuickOpenOwnerKind.Tag), trait.Key.Name, trait.DisplayText, tag.Name, tag.Type.Name);
        }

        // Trait-link matches skip BestScore and keep the matcher's score, so a tag can appear both
        // here and from its name match above.
        var traitLinkQuery = TraitLinkQueryParser.TryParse(query);
        if (filters.HasFlag(QuickOpenFilter.Tags) && traitLinkQuery is TraitLinkQueryFragment traitLink)
        {
            var index = new TraitLinkIndexService(library).Index();
            foreach (var match in TraitLinkQueryMatcher.Match(library, index, traitLink))
            {
                // Matches whose source tag id no longer resolves in the registry are skipped.
                BaseTag? sourceTag = library.Registry.FindTag(Core.Ids.TagId.FromGuid(match.SourceTagId));
                if (sourceTag is null) continue;
                // For example, key "Lives in" with target "Harbor" gives "Lives in → Harbor"; with
                // no target only the key is shown.
                string relation = match.TargetName is null ? match.TraitKeyName : $"{match.TraitKeyName} → {match.TargetName}";
                candidates.Add((new(sourceTag.Id.Value, sourceTag.Name, QuickOpenResultKind.Tag, relation,
                    IconAsset: sourceTag.Icon ?? sourceTag.Type.IconAsset,
                    IconGlyphOverride: TagIconLadder.Glyph(sourceTag),
                    IconWeightOverride: TagIconLadder.Weight(sourceTag),
                    IconColorHex: TagIconLadder.HasAuthoredGlyph(sourceTag) ? TagIconLadder.ColorHex(sourceTag) : null), match.Score));
            }
        }

        if (filters.HasFlag(QuickOpenFilter.Assets))
            foreach (var asset in library.GetAllAssets())
                Add(new(asset.Id.Value, asset.DisplayLabel, QuickOpenResultKind.Asset, asset.Kind == AssetKind.Icon ? "Icon" : "Image"), asset.DisplayLabel, asset.AltText);

        if (filters.HasFlag(QuickOpenFilter.Commands))
            foreach (var command in Commands)
                Add(new(StableCommandId(command.Id), command.Name, QuickOpenResultKind.Command, command.Category, CommandKey: command.Id), command.Name);

        // Lower scores rank first. Kind, then case-insensitive name and context, then id break
        // ties, so equal scores come out in a repeatable order.
        return candidates
            .OrderBy(item => item.Score)
            .ThenBy(item => item.Result.Kind)
            .ThenBy(item => item.Result.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Result.Context, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Result.Id)
            .Take(MaxResults)
            .Select(item => item.Result)
            .ToList();
    }

    private static int BestScore(string query, IEnumerable<string> values)
    {
        // With no query, nothing scores, so only sources that bypass scoring can contribute.
        if (query.Length == 0) return int.MaxValue;
        int best = int.MaxValue;
        foreach (string value in values)
        {
            // A null score means the value did not match. The lowest score across all values wins.
            int? score = NameFuzzyMatch.Score(value, query);
            if (score is int exact && exact < best) best = exact;
        }
        return best;
    }

    private static void WalkNotes(BackgroundNoteFolder folder, IReadOnlyList<string> path, Action<BackgroundNote, IReadOnlyList<string>> visit)
    {
        foreach (var item in folder.Items.Items)
        {
            // Depth-first in stored order. Each child folder gets a new array with its name
            // appended, so siblings never share or alter one path.
            if (item is BackgroundNote note) visit(note, path);
            else if (item is BackgroundNoteFolder child) WalkNotes(child, [.. path, child.Name], visit);
        }
    }
    /// <summary>
    /// An empty path yields just the root; ["A", "B"] under "Root" yields "Root › A › B".
    /// </summary>
    private static string PathText(IReadOnlyList<string> path, string root) => path.Count == 0 ? root : root + " › " + string.Join(" › ", path);
    /// <summary>
    /// Whitespace-only values count as empty and get the fallback.
    /// </summary>
    private static string EmptyFallback(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
    /// <summary>
    /// MD5 yields 16 bytes, exactly a Guid's size, so the same command key always maps to the same
    /// id across runs.
    /// </summary>
    private static Guid StableCommandId(string key) => new(MD5.HashData(Encoding.UTF8.GetBytes("elvoro.quickopen." + key)));
}
