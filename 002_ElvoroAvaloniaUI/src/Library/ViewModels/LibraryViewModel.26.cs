using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
    {
        private static readonly Guid TagsGroupId         = new("a1000001-0000-0000-0000-000000000000");
        private static readonly Guid StoryPositionGroupId = new("a1000003-0000-0000-0000-000000000000");
        private static readonly Guid BackgroundNotesGroupId = new("a100000a-0000-0000-0000-000000000000");
        private static readonly Guid RecycleBinGroupId    = new("a1000004-0000-0000-0000-000000000000");
        private static readonly Guid TraitKeysGroupId     = new("a1000005-0000-0000-0000-000000000000");
        private static readonly Guid AssetsGroupId        = new("a1000006-0000-0000-0000-000000000000");
        private static readonly Guid MetricsGroupId       = new("a1000007-0000-0000-0000-000000000000");
        private static readonly Guid MarkersGroupId       = new("a1000008-0000-0000-0000-000000000000");
        private static readonly Guid IconsGroupId         = new("a1000009-0000-0000-0000-000000000000");
        private static readonly Guid OutcomesGroupId      = new("a100000c-0000-0000-0000-000000000000");

        /// <summary>
        /// The library tree's mutation interest: every entity that could
        /// need a tree row or a property refresh.
        /// </summary>
        internal static readonly MutationInterest TreeReconcileInterest = new(
        [
            new MutationClause(
                EntityKinds.Trait,
                ChangeAspects.Create | ChangeAspects.Remove | ChangeAspects.Modify
                | ChangeAspects.ListMembers | ChangeAspects.Names | ChangeAspects.Icon
                | ChangeAspects.AfterPeer),
            new MutationClause(
                EntityKinds.Tag,
                ChangeAspects.Create | ChangeAspects.Remove | ChangeAspects.Modify
                | ChangeAspects.ListMembers | ChangeAspects.Names | ChangeAspects.Icon
                | ChangeAspects.AfterPeer),
            new MutationClause(
                EntityKinds.TraitKeyDefinition | EntityKinds.TagDefinition | EntityKinds.CharacterDefinition
                | EntityKinds.TraitFolder | EntityKinds.TagFolder | EntityKinds.Assets,
                ChangeAspects.Create | ChangeAspects.Remove | ChangeAspects.Modify
                | ChangeAspects.ListMembers | ChangeAspects.Names | ChangeAspects.Icon
                | ChangeAspects.AfterPeer | ChangeAspects.BeforePeer),
        ]);

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddMetricToNodeCommand => addMetricToNodeCommand ?? (addMetricToNodeCommand = new RelayCommand<LibraryNodeViewModel>(AddMetricToNode));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand AddMarkerCommand => addMarkerCommand ?? (addMarkerCommand = new RelayCommand(AddMarker));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddMarkerToNodeCommand => addMarkerToNodeCommand ?? (addMarkerToNodeCommand = new RelayCommand<LibraryNodeViewModel>(AddMarkerToNode));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand AddOutcomeCommand => addOutcomeCommand ?? (addOutcomeCommand = new RelayCommand(AddOutcome));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddOutcomeToNodeCommand => addOutcomeToNodeCommand ?? (addOutcomeToNodeCommand = new RelayCommand<LibraryNodeViewModel>(AddOutcomeToNode));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand AddTagCommand => addTagCommand ?? (addTagCommand = new RelayCommand(AddTag, CanAddTag));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddTagToNodeCommand => addTagToNodeCommand ?? (addTagToNodeCommand = new RelayCommand<LibraryNodeViewModel>(AddTagToNode));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddFolderCommand => addFolderCommand ?? (addFolderCommand = new RelayCommand<LibraryNodeViewModel>(AddFolder));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddBackgroundNoteCommand => addBackgroundNoteCommand ?? (addBackgroundNoteCommand = new RelayCommand<LibraryNodeViewModel>(AddBackgroundNote));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> ConvertSceneToBackgroundNoteCommand => convertSceneToBackgroundNoteCommand ?? (convertSceneToBackgroundNoteCommand = new RelayCommand<LibraryNodeViewModel>(ConvertSceneToBackgroundNote));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<IReadOnlyList<LibraryNodeViewModel>> ConvertScenesToBackgroundNotesCommand => convertScenesToBackgroundNotesCommand ?? (convertScenesToBackgroundNotesCommand = new RelayCommand<IReadOnlyList<LibraryNodeViewModel>>(ConvertScenesToBackgroundNotes));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> ConvertBackgroundNoteToSceneCommand => convertBackgroundNoteToSceneCommand ?? (convertBackgroundNoteToSceneCommand = new RelayCommand<LibraryNodeViewModel>(ConvertBackgroundNoteToScene));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddTraitKeyCommand => addTraitKeyCommand ?? (addTraitKeyCommand = new RelayCommand<LibraryNodeViewModel>(AddTraitKey));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddTraitKeyFolderCommand => addTraitKeyFolderCommand ?? (addTraitKeyFolderCommand = new RelayCommand<LibraryNodeViewModel>(AddTraitKeyFolder));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<LibraryNodeViewModel> DeleteNodeCommand => deleteNodeCommand ?? (deleteNodeCommand = new AsyncRelayCommand<LibraryNodeViewModel>(DeleteNode));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<IReadOnlyList<LibraryNodeViewModel>> DeleteNodesCommand => deleteNodesCommand ?? (deleteNodesCommand = new AsyncRelayCommand<IReadOnlyList<LibraryNodeViewModel>>(DeleteNodes));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> AddSceneCommand => addSceneCommand ?? (addSceneCommand = new RelayCommand<LibraryNodeViewModel>(AddScene));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand ShowAllScenesCommand => showAllScenesCommand ?? (showAllScenesCommand = new RelayCommand(ShowAllScenes, CanShowAllScenes));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand ClearSearchCommand => clearSearchCommand ?? (clearSearchCommand = new RelayCommand(ClearSearch));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand UndoCommand => undoCommand ?? (undoCommand = new RelayCommand(Undo, () => CanUndo));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand RedoCommand => redoCommand ?? (redoCommand = new RelayCommand(Redo, () => CanRedo));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<LibraryNodeViewModel> SetFolderIconCommand => setFolderIconCommand ?? (setFolderIconCommand = new AsyncRelayCommand<LibraryNodeViewModel>(SetFolderIcon));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<LibraryNodeViewModel> ClearFolderIconCommand => clearFolderIconCommand ?? (clearFolderIconCommand = new RelayCommand<LibraryNodeViewModel>(ClearFolderIcon));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand GoBackCommand => goBackCommand ?? (goBackCommand = new RelayCommand(GoBack, () => CanGoBack));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand GoForwardCommand => goForwardCommand ?? (goForwardCommand = new RelayCommand(GoForward, () => CanGoForward));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand AddTraitFilterCriterionCommand => addTraitFilterCriterionCommand ?? (addTraitFilterCriterionCommand = new RelayCommand(AddTraitFilterCriterion));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand ClearTraitFilterCommand => clearTraitFilterCommand ?? (clearTraitFilterCommand = new RelayCommand(ClearTraitFilter));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand SaveCurrentTraitFilterAsPresetCommand => saveCurrentTraitFilterAsPresetCommand ?? (saveCurrentTraitFilterAsPresetCommand = new RelayCommand(SaveCurrentTraitFilterAsPreset, CanSaveCurrentTraitFilterAsPreset));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreTraitKeyToRootCommand => restoreTraitKeyToRootCommand ?? (restoreTraitKeyToRootCommand = new RelayCommand<Guid>(RestoreTraitKeyToRoot));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreTraitKeyFolderToOriginalCommand => restoreTraitKeyFolderToOriginalCommand ?? (restoreTraitKeyFolderToOriginalCommand = new RelayCommand<Guid>(RestoreTraitKeyFolderToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreTagTypeToTagsCommand => restoreTagTypeToTagsCommand ?? (restoreTagTypeToTagsCommand = new RelayCommand<Guid>(RestoreTagTypeToTags));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreTagFolderToOriginalCommand => restoreTagFolderToOriginalCommand ?? (restoreTagFolderToOriginalCommand = new RelayCommand<Guid>(RestoreTagFolderToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreAssetToOriginalCommand => restoreAssetToOriginalCommand ?? (restoreAssetToOriginalCommand = new RelayCommand<Guid>(RestoreAssetToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreDefinitionFolderToOriginalCommand => restoreDefinitionFolderToOriginalCommand ?? (restoreDefinitionFolderToOriginalCommand = new RelayCommand<Guid>(RestoreDefinitionFolderToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreSceneFolderToOriginalCommand => restoreSceneFolderToOriginalCommand ?? (restoreSceneFolderToOriginalCommand = new RelayCommand<Guid>(RestoreSceneFolderToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreBackgroundNoteFolderToOriginalCommand => restoreBackgroundNoteFolderToOriginalCommand ?? (restoreBackgroundNoteFolderToOriginalCommand = new RelayCommand<Guid>(RestoreBackgroundNoteFolderToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreAssetFolderToOriginalCommand => restoreAssetFolderToOriginalCommand ?? (restoreAssetFolderToOriginalCommand = new RelayCommand<Guid>(RestoreAssetFolderToOriginal));

        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public IRelayCommand<Guid> RestoreTagToOriginalFolderCommand => restoreTagToOriginalFolderCommand ?? (restoreTagToOriginalFolderCommand = new RelayCommand<Guid>(RestoreTagToOriginalFolder));
    }
}
