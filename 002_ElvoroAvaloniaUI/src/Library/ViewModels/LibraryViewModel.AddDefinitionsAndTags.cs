/*
 * Handles the library's add actions: new metric, marker and outcome definitions, new tags, and
 * restoring a default tag type. Each add path turns a tree node into a target folder and insert
 * position, picks a name that does not clash case-insensitively, and wraps the change in a command
 * run through Execute. The command must run before FindNode and BeginInlineRename, because the new
 * item's node exists only after the command has changed Manager. The commands share Manager and
 * RecycleBin, and the parameterless variants take their target from Selected.
 */
using System;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentAvalonia.UI.Controls;
using Elvoro.AppDomain.FileExplorer;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using DefaultTags = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using LibraryManagerLevel = Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, Writer.IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, Shared.Reordering.IReorderTarget, IFocusSceneSwitchHost
{
    [RelayCommand(CanExecute = nameof(CanRestoreDefaultTagType))]
    private void RestoreDefaultTagType(TagType? defaultType)
    {
        if (defaultType is null)
            return;

        // Single throws unless exactly one default definition has this type id.
        var source = DefaultTagTypes.AllDefinitions.Single(item => item.Type.Id == defaultType.Id);
        var result = Execute(LibraryManagerLevel.AddTagTypeCommand.RestoreDefault(Manager, RecycleBin, source));
        // If the command fails, the selection is left unchanged.
        if (!result.Success)
            return;

        // Looks up the restored root folder by type id and selects its tree node, so the user
        // lands on it.
        var restored = Manager.Tags.Items.First(folder => folder.Type.Id == defaultType.Id);
        Selected = FindNode(restored.Id.Value);
    }

    [RelayCommand]
    private void AddMetric()
    {
        // Casts Selected to LibraryNodeViewModel, so a selection of another kind passes null and
        // leaves the choice to ResolveDefinitionItemTarget.
        AddDefinition(LibraryDefinitionKind.Metric, Selected as LibraryNodeViewModel);
    }

    [RelayCommand]
    private void AddMetricToNode(LibraryNodeViewModel node)
    {
        AddDefinition(LibraryDefinitionKind.Metric, node);
    }

    [RelayCommand]
    private void AddMarker()
    {
        AddDefinition(LibraryDefinitionKind.Marker, Selected as LibraryNodeViewModel);
    }

    [RelayCommand]
    private void AddMarkerToNode(LibraryNodeViewModel node)
    {
        AddDefinition(LibraryDefinitionKind.Marker, node);
    }

    [RelayCommand]
    private void AddOutcome()
    {
        AddDefinition(LibraryDefinitionKind.Outcome, Selected as LibraryNodeViewModel);
    }

    [RelayCommand]
    private void AddOutcomeToNode(LibraryNodeViewModel node)
    {
        AddDefinition(LibraryDefinitionKind.Outcome, node);
    }

    private void AddDefinition(LibraryDefinitionKind kind, LibraryNodeViewModel? node)
    {
        // Returns without action when no target folder can be resolved for this node and kind.
        if (ResolveDefinitionItemTarget(node, kind) is not (var targetFolder, var insertAt))
            return;

        var defaultName = kind switch
        {
            LibraryDefinitionKind.Metric => "New Metric",
            LibraryDefinitionKind.Marker => "New Marker",
            LibraryDefinitionKind.Outcome => "New Outcome",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
        // A candidate is accepted only when no definition of the same kind already uses it,
        // ignoring case. Other kinds are not checked.
        var name = UniqueName(defaultName, candidate => !DefinitionNameExists(kind, candidate));
        Guid itemId;
        Command command;
        switch (kind)
        {
            case LibraryDefinitionKind.Metric:
                // New metrics start with a 0 to 10 range and a grey colour.
                var metric = new MetricKey(MetricKeyId.New(), name, 0d, 10d, "#808080", false);
                itemId = metric.Id.Value;
                // Each add command receives the recycle bin, a check for restorable references,
                // and a callback for when the item is diverted to the recycle bin.
                command = new AddMetricDefinitionCommand(Manager, RecycleBin, targetFolder.Id, metric, HasRestorableMetricReferences, insertAt, NotifyDivertedToRecycleBin);
                break;
            case LibraryDefinitionKind.Marker:
                var marker = new Elvoro.AppDomain.Beats.Marker(MarkerId.New(), name, "#808080");
                itemId = marker.Id.Value;
                command = new AddMarkerDefinitionCommand(Manager, RecycleBin, targetFolder.Id, marker, HasRestorableMarkerReferences, insertAt, NotifyDivertedToRecycleBin);
                break;
            case LibraryDefinitionKind.Outcome:
                var outcome = new Outcome(OutcomeId.New(), name, "#7A6F63", null, false, OutcomeScalePolicy.Optional, false);
                itemId = outcome.Id.Value;
                command = new AddOutcomeDefinitionCommand(Manager, RecycleBin, targetFolder.Id, outcome, HasRestorableOutcomeReferences, insertAt, NotifyDivertedToRecycleBin);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
        Execute(command);
        // The node is looked up by the new item's id only after Execute, because the command
        // creates it. The null-forgiving operator assumes it is present.
        BeginInlineRename(FindNode(itemId)!);
    }

    /// <summary>
    /// Checks only the registry for the given kind, ignoring case, so a metric and a marker named
    /// "Tension" and "tension" do not clash.
    /// </summary>
    private bool DefinitionNameExists(LibraryDefinitionKind kind, string candidate) => kind switch
    {
        LibraryDefinitionKind.Metric => Manager.MetricRegistry.Keys.Items.Any(item => item.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)),
        LibraryDefinitionKind.Marker => Manager.MarkerRegistry.Keys.Items.Any(item => item.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)),
        LibraryDefinitionKind.Outcome => Manager.OutcomeRegistry.Keys.Items.Any(item => item.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    [RelayCommand(CanExecute = nameof(CanAddTag))]
    private void AddTag()
    {
        AddTagAt(Selected as LibraryNodeViewModel);
    }

    /// <summary>
    /// A tag can be added when the selection resolves to a tag insert position.
    /// </summary>
    private bool CanAddTag() => ResolveTagInsertAfter(Selected as LibraryNodeViewModel) is not null;

    [RelayCommand]
    private void AddTagToNode(LibraryNodeViewModel node)
    {
        AddTagAt(node);
    }

    private void AddTagAt(LibraryNodeViewModel? node)
    {
        if (ResolveTagInsertAfter(node) is not (var folder, var owningRoot, var type, var insertAt))
            return;

        var tag = CreateTagForType(type);
        // A tag name only has to be unique among tags of the same type, so a character and a
        // location may share a name.
        tag.Name = UniqueName(NewTagName, candidate => !Registry.Tags.Items.Any(existing =>
            existing.Type.Equals(type) && existing.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)));
        Execute(new LibraryManagerLevel.AddTagCommand(Manager, RecycleBin, folder, owningRoot, tag, HasPersistedTagReferences, insertAt));
        BeginInlineRename(FindNode(tag.Id.Value)!);
    }

    private static Elvoro.AppDomain.Library.Tags.BaseTag CreateTagForType(TagType type) =>
        type.Id == DefaultTagTypes.Character.Id ? new DefaultTags.CharacterTag(type) :
        type.Id == DefaultTagTypes.Location.Id ? new DefaultTags.LocationTag(type) : new DefaultTags.CustomTag(type);

    /// <summary>
    /// Returns an existing tag's id or creates a new tag. Blank names and types with no root folder
    /// give null.
    /// </summary>
    private TagId? CreateAnnotationInboxTag(string name, TagType type)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Reuses a tag of the same type whose name matches, ignoring case, so repeated calls
        // create no duplicates.
        var existing = Registry.Tags.Items.FirstOrDefault(tag =>
            tag.Type.Equals(type) && tag.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing.Id;

        var folder = Manager.Tags.Items.FirstOrDefault(candidate => candidate.Type.Equals(type));
        if (folder is null)
            return null;

        var tag = CreateTagForType(type);
        tag.Name = name;
        // The first root folder of the type is passed as both folder arguments. No insert index is
        // given.
        Execute(new LibraryManagerLevel.AddTagCommand(Manager, RecycleBin, folder, folder, tag, HasPersistedTagReferences));
        // Returns the id only if the registry holds the tag after the command, so a command that
        // did not add it yields null.
        return Registry.FindTag(tag.Id) is not null ? tag.Id : null;
    }

    /// <summary>
    /// For a tag node or subfolder node, the insert index is its position in its containing folder
    /// plus one, so the new tag goes straight after it. For example, a tag at index 2 gives index
    /// 3. A type node targets its root folder with no index, and other nodes give null.
    /// </summary>
    private (TagFolder Folder, TagFolder OwningRoot, TagType Type, int? InsertAt)? ResolveTagInsertAfter(LibraryNodeViewModel? node) => node switch
    {
        Nodes.Tags.TagNodeViewModel tagNode when Manager.FindContainingFolder(tagNode.Tag.Id.Value) is { } folder && Manager.FindOwningRoot(tagNode.Tag.Id.Value) is { } owner =>
            (owner, folder, folder.Type, folder.Items.Items.IndexOfById(tagNode.Tag.Id.Value) + 1),
        Nodes.Tags.TagFolderNodeViewModel folderNode when Manager.FindOwningRoot(folderNode.Folder.Id.Value) is { } owner &&
                                                          Manager.FindContainingFolder(folderNode.Folder.Id.Value) is { } parent =>
            (owner, parent, parent.Type, parent.Items.Items.IndexOfById(folderNode.Folder.Id.Value) + 1),
        Nodes.Tags.TagTypeNodeViewModel typeNode => (typeNode.RootFolder, typeNode.RootFolder, typeNode.RootFolder.Type, null),
        _ => null
    };

    /// <summary>
    /// True for any tag type, tag folder or tag node, or for the group node whose id is
    /// TagsGroupId.
    /// </summary>
    public static bool CanAddTagType(LibraryNodeViewModel? node) =>
        node is Nodes.Tags.TagTypeNodeViewModel or Nodes.Tags.TagFolderNodeViewModel or Nodes.Tags.TagNodeViewModel ||
        (node is GroupNodeViewModel group && group.Id == TagsGroupId);
}
