/*
 * Builds the messages shown when library nodes are moved to the Recycle Bin.
 * BuildRecycleImpactSummary matches the node's type, gathers the id of a single item or the ids of
 * the items a folder or tag type holds, and hands them to the matching RecycleImpactSummaryService
 * method along with whichever of the workspaces, Manager, _map, RecycleBin and _undoHistory that
 * method takes. Definition folders are routed by their kind through BuildDefinitionFolderImpact.
 * DescribeSingleNodeDelete phrases the base toast, using DescribeFolderDelete to count the items a
 * folder delete sweeps up. ComposeRecycleToastMessage then appends the impact description to that
 * base message when the summary reports impact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Recycle;
namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost {
        /// <summary>
        /// Item nodes pass a one-element id array, while folder and tag-type nodes pass a list of
        /// ids built from their folder contents. The service overloads take different inputs: scene
        /// arms pass only workspaces and ids, and trait-key arms pass no workspaces. A node type
        /// with no arm here, such as an asset folder, gets RecycleImpactSummary.Empty, so it adds
        /// no text to the toast.
        /// </summary>
        private RecycleImpactSummary BuildRecycleImpactSummary(LibraryNodeViewModel node)
        {
            // The workspaces are resolved once, before the switch and whatever the node type. The
            // same sequence is then reused by every arm that needs it, and by
            // BuildDefinitionFolderImpact.
            var workspaces = _resolveAllWorkspaces();
            // Tag folders and tag types share ForTags but read different roots. A folder node
            // collects from its Folder, and a tag-type node collects from its RootFolder, so
            // deleting a whole tag type reports on every tag that GetAllOfType returns under that
            // root.
            return node switch
            {
                TagNodeViewModel tagNode => RecycleImpactSummaryService.ForTags(
                    workspaces,
                    Manager,
                    _map,
                    new[] { tagNode.Tag.Id },
                    RecycleBin,
                    _undoHistory),
                TagFolderNodeViewModel tagFolderNode => RecycleImpactSummaryService.ForTags(
                    workspaces,
                    Manager,
                    _map,
                    tagFolderNode.Folder.GetAllOfType<BaseTag>().Select(tag => tag.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                TagTypeNodeViewModel tagTypeNode => RecycleImpactSummaryService.ForTags(
                    workspaces,
                    Manager,
                    _map,
                    tagTypeNode.RootFolder.GetAllOfType<BaseTag>().Select(tag => tag.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                TraitKeyNodeViewModel traitKeyNode => RecycleImpactSummaryService.ForTraitKeys(
                    Manager,
                    new[] { traitKeyNode.Key.Id },
                    RecycleBin,
                    _undoHistory),
                TraitKeyFolderNodeViewModel traitFolderNode => RecycleImpactSummaryService.ForTraitKeys(
                    Manager,
                    traitFolderNode.Folder.GetAllTraitKeys().Select(key => key.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                SceneNodeViewModel sceneNode => RecycleImpactSummaryService.ForScenes(
                    workspaces,
                    new[] { sceneNode.Scene.Id }),
                SceneFolderNodeViewModel sceneFolderNode => RecycleImpactSummaryService.ForScenes(
                    workspaces,
                    sceneFolderNode.Folder.GetAllOfType<SceneData>().Select(scene => scene.Id).ToList()),
                BackgroundNoteNodeViewModel noteNode => RecycleImpactSummaryService.ForBackgroundNotes(
                    workspaces,
                    Manager,
                    new[] { noteNode.Note.Id },
                    RecycleBin,
                    _undoHistory),
                BackgroundNoteFolderNodeViewModel noteFolderNode => RecycleImpactSummaryService.ForBackgroundNotes(
                    workspaces,
                    Manager,
                    noteFolderNode.Folder.GetAllOfType<BackgroundNote>().Select(note => note.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                MarkerNodeViewModel markerNode => RecycleImpactSummaryService.ForMarkers(
                    workspaces,
                    new[] { markerNode.Key.Id },
                    RecycleBin,
                    _undoHistory),
                MetricKeyNodeViewModel metricNode => RecycleImpactSummaryService.ForMetrics(
                    Manager.MetricRegistry,
                    workspaces,
                    new[] { metricNode.Key.Id },
                    RecycleBin,
                    _undoHistory),
                OutcomeNodeViewModel outcomeNode => RecycleImpactSummaryService.ForOutcomes(
                    workspaces,
                    new[] { outcomeNode.Key.Id },
                    RecycleBin,
                    _undoHistory),
                LibraryDefinitionFolderNodeViewModel definitionFolderNode => BuildDefinitionFolderImpact(definitionFolderNode, workspaces),
                _ => RecycleImpactSummary.Empty,
            };
        }
        /// <summary>
        /// Only the Metric, Marker and Outcome kinds produce a summary. For these, GetAllItems is
        /// filtered with OfType to the kind's own type, so entries of any other type in the folder
        /// contribute no ids. Any other kind returns Empty instead of throwing.
        /// </summary>
        private RecycleImpactSummary BuildDefinitionFolderImpact(
            LibraryDefinitionFolderNodeViewModel node,
            IEnumerable<WorkspaceManager> workspaces)
        {
            return node.Folder.Kind switch
            {
                LibraryDefinitionKind.Metric => RecycleImpactSummaryService.ForMetrics(
                    Manager.MetricRegistry,
                    workspaces,
                    node.Folder.GetAllItems().OfType<MetricKey>().Select(key => key.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                LibraryDefinitionKind.Marker => RecycleImpactSummaryService.ForMarkers(
                    workspaces,
                    node.Folder.GetAllItems().OfType<Marker>().Select(key => key.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                LibraryDefinitionKind.Outcome => RecycleImpactSummaryService.ForOutcomes(
                    workspaces,
                    node.Folder.GetAllItems().OfType<Outcome>().Select(key => key.Id).ToList(),
                    RecycleBin,
                    _undoHistory),
                _ => RecycleImpactSummary.Empty,
            };
        }
        /// <summary>
        /// With no impact, baseMessage comes back unchanged, null included. Otherwise the
        /// description is joined with " · ", for example "Moved 'Act One' to the Recycle Bin · "
        /// followed by impact.Describe(). A null baseMessage with impact concatenates as an empty
        /// string, so the result would start with " · ".
        /// </summary>
        private static string? ComposeRecycleToastMessage(string? baseMessage, RecycleImpactSummary impact)
        {
            if (!impact.HasImpact)
            {
                return baseMessage;
            }

            return baseMessage + " · " + impact.Describe();
        }

        /// <summary>
        /// Phrases a single-node delete toast. Folder deletes name the
        /// folder and count any nested items swept up with it; plain item
        /// deletes keep the terse display-name phrasing.
        /// </summary>
        private static string DescribeSingleNodeDelete(LibraryNodeViewModel node)
        {
            switch (node)
            {
                // A tag type is phrased like a folder, using the type's name as the folder name.
                // Its count comes from RootFolder, the same root that BuildRecycleImpactSummary
                // reads for this node type.
                case TagTypeNodeViewModel tagTypeNode:
                    return DescribeFolderDelete(
                        tagTypeNode.TagType.Name,
                        tagTypeNode.RootFolder.GetAllOfType<BaseTag>().Count,
                        "tag", "tags");
                case TagFolderNodeViewModel tagFolderNode:
                    return DescribeFolderDelete(
                        tagFolderNode.Folder.Name,
                        tagFolderNode.Folder.GetAllOfType<BaseTag>().Count,
                        "tag", "tags");
                case LibraryDefinitionFolderNodeViewModel definitionFolderNode:
                    // The noun pair follows the folder's kind. An unrecognised kind throws
                    // ArgumentOutOfRangeException here, whereas BuildDefinitionFolderImpact
                    // returns Empty for the same node.
                    var (singular, plural) = definitionFolderNode.Folder.Kind switch
                    {
                        LibraryDefinitionKind.Metric => ("metric", "metrics"),
                        LibraryDefinitionKind.Marker => ("marker", "markers"),
                        LibraryDefinitionKind.Outcome => ("outcome", "outcomes"),
                        _ => throw new ArgumentOutOfRangeException(),
                    };
                    // The count includes any MetricKey, Marker or Outcome in the folder, whatever
                    // the folder's kind. The impact summary, by contrast, keeps only the type that
                    // matches the kind.
                    return DescribeFolderDelete(
                        definitionFolderNode.Folder.Name,
                        definitionFolderNode.Folder.GetAllItems().Count(item =>
                            item is MetricKey or Marker or Outcome),
                        singular,
                        plural);
                case SceneFolderNodeViewModel sceneFolderNode:
                    return DescribeFolderDelete(
                        sceneFolderNode.Folder.Name,
                        sceneFolderNode.Folder.GetAllOfType<SceneData>().Count,
                        "scene", "scenes");
                case TraitKeyFolderNodeViewModel traitFolderNode:
                    return DescribeFolderDelete(
                        traitFolderNode.Folder.Name,
                        traitFolderNode.Folder.GetAllTraitKeys().Count,
                        "trait", "traits");
                case AssetFolderNodeViewModel assetFolderNode:
                    // Image folders count their assets as images and icon folders as icons; the
                    // plural is the singular noun plus "s".
                    var assetNoun = assetFolderNode.Folder.Kind == AssetKind.Image ? "image" : "icon";
                    // The count takes ImageAsset entries for both image and icon folders; only the
                    // noun differs.
                    return DescribeFolderDelete(
                        assetFolderNode.Folder.Name,
                        assetFolderNode.Folder.GetAllOfType<ImageAsset>().Count,
                        assetNoun,
                        assetNoun + "s");
                case BackgroundNoteFolderNodeViewModel noteFolderNode:
                    return DescribeFolderDelete(
                        noteFolderNode.Folder.Name,
                        noteFolderNode.Folder.GetAllOfType<BackgroundNote>().Count,
                        "note", "notes");
                // Non-folder nodes fall through to the plain phrasing. Their name comes from
                // DeletedNodeDisplayName rather than from a folder name.
                default:
                    return "Moved '" + DeletedNodeDisplayName(node) + "' to the Recycle Bin";
            }
        }

        /// <summary>
        /// A count of zero gives the plain "Moved 'name' to the Recycle Bin" text, so an empty
        /// folder reads like a single item. Otherwise the count is appended after a " + ". For
        /// example, a folder "Act One" with one scene gives "Moved 'Act One' + 1 scene to the
        /// Recycle Bin", and with three scenes gives "Moved 'Act One' + 3 scenes to the Recycle
        /// Bin".
        /// </summary>
        private static string DescribeFolderDelete(string folderName, int sweptCount, string singularNoun, string pluralNoun)
        {
            if (sweptCount == 0)
            {
                return "Moved '" + folderName + "' to the Recycle Bin";
            }

            // Only a count of exactly one takes the singular noun; every other non-zero count
            // takes the plural.
            var noun = sweptCount == 1 ? singularNoun : pluralNoun;
            return $"Moved '{folderName}' + {sweptCount} {noun} to the Recycle Bin";
        }
    }
}
