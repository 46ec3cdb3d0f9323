/*
 * Holds the static values that every LibraryViewModel instance shares. Ten fixed group identifiers
 * are built from literal GUIDs. TreeReconcileInterest lists, as mutation clauses, the entity kinds
 * and change aspects the library tree listens for. Its third clause covers Trait and Tag again,
 * together with Library and Asset, with the same five aspects as the first two.
 */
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
        /// <summary>
        /// Each group id is parsed once from a literal, so it has the same value on every run and
        /// in every instance. The ten literals are all different, so no two groups share an id. Any
        /// comparison against these fields therefore holds across sessions.
        /// </summary>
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
                ChangeAspects.Lifecycle | ChangeAspects.Content
                | ChangeAspects.Structure | ChangeAspects.Metadata
                | ChangeAspects.Ordering),
            new MutationClause(
                EntityKinds.Tag,
                ChangeAspects.Lifecycle | ChangeAspects.Content
                | ChangeAspects.Structure | ChangeAspects.Metadata
                | ChangeAspects.Ordering),
            new MutationClause(
                EntityKinds.Trait | EntityKinds.Tag | EntityKinds.Library
                | EntityKinds.Asset,
                ChangeAspects.Lifecycle | ChangeAspects.Content
                | ChangeAspects.Structure | ChangeAspects.Metadata
                | ChangeAspects.Ordering),
        ]);
    }
}
