/*
 * Removes every card that shows a given scene, across every focus of every supplied workspace.
 * `BuildPlan` groups the matching card ids by focus id. The static `HasPlacements` and
 * `CountPlacements` queries use the same plan without building a command. Admission stores the
 * plan, and `PopulateCommands` turns each group into one `RemoveSceneCommand`. Each of those
 * commands locates its focus by id across the workspaces only when it needs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes
{
    /// <summary>
    /// Removes every Workspace placement that references a scene across all foci, including the
    /// background. The sweep is a <see cref="GroupCommand"/> of per-focus
    /// <see cref="RemoveSceneCommand"/>s, so the whole retirement is undone at once.
    /// </summary>
    public sealed class RetireScenePlacementsCommand : GroupCommand
    {
        private readonly Func<IEnumerable<WorkspaceManager>> _resolveWorkspaces;
        private readonly SceneId _sceneId;
        /// <summary>
        /// Empty until `ValidateAdmission` fills it; if `PopulateCommands` ran without that, the
        /// group would contain no commands.
        /// </summary>
        private IReadOnlyList<(FocusId FocusId, IReadOnlyList<WorkspaceSceneId> CardIds)> _cardGroups = [];

        public RetireScenePlacementsCommand(
            Func<IEnumerable<WorkspaceManager>> resolveWorkspaces,
            SceneId sceneId)
        {
            // Only the delegate is null-checked here; the workspaces themselves are enumerated
            // later.
            _resolveWorkspaces = resolveWorkspaces ?? throw new ArgumentNullException(nameof(resolveWorkspaces));
            _sceneId = sceneId;
        }

        public RetireScenePlacementsCommand(IEnumerable<WorkspaceManager> workspaces, SceneId sceneId)
            : this(() => workspaces, sceneId)
        {
        }

        public override string? DisplayLabel => "Remove scene from Workspace";

        /// <summary>Whether any workspace places the scene.</summary>
        public static bool HasPlacements(IEnumerable<WorkspaceManager> workspaces, SceneId sceneId)
        {
            ArgumentNullException.ThrowIfNull(workspaces);
            return BuildPlan(workspaces, sceneId).Count > 0;
        }

        /// <summary>The number of scene cards the sweep would remove.</summary>
        public static int CountPlacements(IEnumerable<WorkspaceManager> workspaces, SceneId sceneId)
        {
            ArgumentNullException.ThrowIfNull(workspaces);
            // Sums across all groups; for example, groups holding 2 cards and 1 card give a count
            // of 3.
            return BuildPlan(workspaces, sceneId).Sum(group => group.CardIds.Count);
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            // The plan is taken at admission time, so cards that appear afterwards are not part of
            // the sweep.
            _cardGroups = BuildPlan(_resolveWorkspaces(), _sceneId);
        }

        protected override Command CreateShadowCommand()
        {
            // The deep clones are materialized with `ToList`, so every call to the shadow's
            // resolver returns the same clones instead of cloning again on each enumeration.
            List<WorkspaceManager> workspaceClones = _resolveWorkspaces().Select(workspace => workspace.CloneDeep()).ToList();
            return new RetireScenePlacementsCommand(() => workspaceClones, _sceneId);
        }

        protected override void PopulateCommands()
        {
            foreach ((FocusId focusId, IReadOnlyList<WorkspaceSceneId> cardIds) in _cardGroups)
            {
                var item = cardIds;
                // The lambda captures this iteration's focus id, and the focus is looked up only
                // when the remove command resolves it.
                AddCommand(new RemoveSceneCommand(() => ResolveFocus(focusId), item));
            }
        }

        private static List<(FocusId FocusId, IReadOnlyList<WorkspaceSceneId> CardIds)> BuildPlan(
            IEnumerable<WorkspaceManager> workspaces,
            SceneId sceneId)
        {
            var plan = new List<(FocusId, IReadOnlyList<WorkspaceSceneId>)>();
            foreach (WorkspaceManager workspace in workspaces)
            {
                // The background focus is searched too, so its placements are removed along with
                // the others.
                foreach (Managers.Focus focus in workspace.GetAllFocusesIncludingBackground())
                {
                    // A card matches when its scene data id equals the target scene id; its card
                    // id is collected.
                    var cardIds = focus.Scenes.Items
                        .Where(card => card.Scene.Data.Id == sceneId)
                        .Select(card => card.Id)
                        .ToList();
                    // Foci with no matching cards are left out, so an empty plan means no
                    // placements and `HasPlacements` returns false.
                    if (cardIds.Count > 0)
                        plan.Add((focus.Id, cardIds));
                }
            }

            return plan;
        }

        private Managers.Focus ResolveFocus(FocusId focusId)
        {
            // The first workspace that knows the focus id wins; later workspaces are not searched.
            foreach (WorkspaceManager workspace in _resolveWorkspaces())
            {
                Managers.Focus? focus = workspace.FindFocus(focusId);
                if (focus is not null)
                    return focus;
            }

            // Thrown when no workspace still holds the focus, such as a focus removed after the
            // plan was built.
            throw new Core.Support.Exceptions.HighLevelValidateException(
                "The workspace focus holding this scene's card no longer exists.");
        }
    }
}
