/*
 * Handles three jobs for the main window: switching between projects, reacting to edits, and
 * driving the desktop guided tour. A project switch closes the outgoing project through the
 * lifecycle service and installs a new scope. Around that switch, the session tracker's active
 * state is captured first and restored if the switch does not apply. Edits trigger conditional
 * refreshes of library views. For the tour, the current section and tab are mapped to a contextual
 * step id. When a step activates, the code navigates to its section, tab or scene and reports to
 * the lazily created guide whether the step's target is present.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Guidance;

namespace Elvoro.AvaloniaUI.Shell
{
    public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
    {
        // ── Project lifecycle ───────────────────────────────────────────
        // A gated switch that closes the outgoing project before opening or
        // creating another.
        private async Task<ProjectLifecycleTransitionStatus> RunScopeSwitchAsync(
            Func<ProjectScope, System.Threading.CancellationToken, Task<bool>> prepareCurrent,
            Func<System.Threading.CancellationToken, Task<ProjectScope>> createCandidate,
            Func<ProjectPathService.IProjectPathInstallation> stagePathInstallation,
            string projectRoot)
        {
            // The tracker's state is captured before the switch can suspend it, so the resume
            // action knows whether tracking was active beforehand.
            var resumeSession = CaptureSessionResume();
            try
            {
                // stagePathInstallation is called inside the installation factory, so path staging
                // happens when the lifecycle builds the installation for a candidate rather than
                // before the switch starts.
                var status = await _projectLifecycle.SwitchWithInstallationAsync(
                    prepareCurrent,
                    createCandidate,
                    candidate => new ShellScopeInstallation(
                        this,
                        _scope,
                        candidate,
                        stagePathInstallation(),
                        projectRoot,
                        recordAsStartupProject: true));
                // Only an applied switch leaves the new scope in charge of tracking; any other
                // status means the outgoing project stays open, so its tracker resumes if it was
                // active before.
                if (status != ProjectLifecycleTransitionStatus.Applied)
                    resumeSession();
                return status;
            }
            catch
            {
                // The tracker is resumed before the bare throw rethrows the original exception
                // with its stack intact, so a failed switch does not leave tracking suspended.
                resumeSession();
                throw;
            }
        }
        /// <summary>
        /// Returns true when the new project was applied. If the outgoing project asked for Save
        /// As, it instead returns the result of the Save As flow.
        /// </summary>
        private async Task<bool> SwitchToNewProjectAsync(Window owner, ProjectTemplate template)
        {
            // Starts as KeepOpen, so if the lifecycle never runs the callback, the Save As branch
            // below is not taken.
            var outgoingResult = ProjectTransitionResult.KeepOpen;
            var resumeSession = CaptureSessionResume();
            var status = await _projectLifecycle.NewProjectAsync(
                template,
                async (_, _) =>
                {
                    // The outgoing project decides whether the switch may go ahead; only a save or
                    // an explicit discard lets the new project be created.
                    outgoingResult = await RunOutgoingProjectTransactionAsync(
                        ProjectTransitionKind.Switch,
                        owner);
                    // Any other outcome, such as KeepOpen or SaveAsRequested, makes the callback
                    // return false.
                    return outgoingResult is ProjectTransitionResult.ProceedAfterSave
                        or ProjectTransitionResult.ProceedAfterExplicitDiscard;
                },
                candidate => new ShellScopeInstallation(
                    this,
                    _scope,
                    candidate,
                    _pathService.StageRootlessActivation(),
                    projectRoot: null,
                    recordAsStartupProject: true),
                resumeSession);
            // A SaveAsRequested outcome made the callback refuse the switch, so the Save As dialog
            // runs here and its result becomes this method's result.
            if (outgoingResult == ProjectTransitionResult.SaveAsRequested)
                return await SaveAsSqliteAsync(owner);
            return status == ProjectLifecycleTransitionStatus.Applied;
        }

        /// <summary>
        /// Lets the outgoing project save, resolve a write conflict or report a close failure. Both
        /// dialogs are shown over owner, and the chosen ProjectTransitionResult decides whether a
        /// switch or close may continue.
        /// </summary>
        private async Task<ProjectTransitionResult> RunOutgoingProjectTransactionAsync(
            ProjectTransitionKind kind,
            Window owner)
        {
            // Saving suspends the tracker through suspendSession; resumeSession restores it only if the
            // outgoing transaction fails and the tracker was active beforehand.
            var resumeSession = CaptureSessionResume();
            return await _projectLifecycle.PrepareOutgoingAsync(
                kind,
                suspendSession: _scope.SessionTracker.Suspend,
                resumeSession: resumeSession,
                chooseConflict: () => _writeConflictDialog.ShowAsync(owner),
                chooseFailure: () => _closeFailureDialog.ShowAsync(owner));
        }

        /// <summary>
        /// Captures the current tracker instance and whether it is Active right now. The returned
        /// action resumes that same tracker later, even if _scope has been replaced since. For
        /// example, an active tracker suspended for a save that then fails is resumed. A tracker
        /// that was not active at capture time is left alone.
        /// </summary>
        private Action CaptureSessionResume()
        {
            var tracker = _scope.SessionTracker;
            var shouldResume = tracker.Lifecycle == SessionTrackerLifecycle.Active;
            return () =>
            {
                if (shouldResume)
                    tracker.Resume();
            };
        }

        /// <summary>
        /// Marks tracking as started and resumes the tracker of the current scope.
        /// </summary>
        public void StartSessionTracking()
        {
            _sessionTrackingStarted = true;
            _scope.SessionTracker.Resume();
        }

        /// <summary>
        /// This and the two window notifications forward to whichever scope's tracker is current at
        /// call time.
        /// </summary>
        public void NotifyUserInput()
        {
            _scope.SessionTracker.NotifyUserInput();
        }

        public void NotifyWindowActivated()
        {
            _scope.SessionTracker.NotifyWindowActivated();
        }

        public void NotifyWindowDeactivated()
        {
            _scope.SessionTracker.NotifyWindowDeactivated();
        }

        /// <summary>
        /// Pushes the root to the Library, Map, Corkboard and BetaReading views. A null root clears
        /// them and returns before any settings are touched.
        /// </summary>
        private void ApplyProjectRoot(
            string root,
            bool recordAsStartupProject = true)
        {
            Library.ProjectRoot = root;
            Map.ProjectRoot = root;
            Corkboard.ProjectRoot = root;
            BetaReading.ProjectRoot = root;

            if (root == null)
                return;

            // The recent list and startup path are updated on Current before Apply, so the applied
            // settings include them. The recent-project menu is rebuilt afterwards from the
            // updated list.
            ProjectPathService.PushRecentPath(_settings.Current.RecentFiles, root);
            if (recordAsStartupProject)
                _settings.Current.LastProjectPath = root;
            _settings.Apply(_settings.Current);
            RebuildRecentProjectItems();
        }

        private void UpdateWindowTitle(string root)
        {
            // Trailing separators are trimmed so GetFileName yields the folder name: for
            // "/books/Saga/" the title becomes AppName, then " · ", then "Saga". A null root shows
            // AppName alone.
            WindowTitle = root != null ? $"{AppName} · {System.IO.Path.GetFileName(root.TrimEnd('/', '\\'))}" : AppName;
        }

        private void OnMutationRefreshLibraryEditor(ChangeSet changes)
        {
            // The series presentation is rebuilt only when a clause touches scenes in their
            // metadata, structure or associations, which is where tags, metric values, markers
            // and events live, or the books themselves (added, switched, renamed, deleted,
            // reordered, and their undo); prose and layout edits skip that work.
            if (changes.Clauses.Any(clause =>
                    ((clause.Entities & EntityKinds.Scene) != 0 &&
                    (clause.Aspects & (ChangeAspects.Metadata | ChangeAspects.Structure | ChangeAspects.Association)) != 0) ||
                    ((clause.Entities & (EntityKinds.Project | EntityKinds.Workspace)) != 0 &&
                    (clause.Aspects & (ChangeAspects.Metadata | ChangeAspects.Structure | ChangeAspects.Ordering)) != 0)))
            {
                RefreshSeriesPresentation();
            }

            // Unlike the series refresh, the steps from here on run for every change set, whatever
            // its clauses.
            SyncStoryAxisLayerSettingsToProject();

            Library.RefreshActiveSceneEditor();

            // A file-less rootless project's mutations are the first
            // meaningful change for it: introduce the save-location picker.
            NudgeUnfiledProjectIfNeeded();
        }

        /// <summary>
        /// Copies the StoryScenePosition of the current library manager into the stored story-axis
        /// layer list held by the settings service.
        /// </summary>
        private void SyncStoryAxisLayerSettingsToProject()
        {
            StoryAxisLayerSettings.SyncStoredList(
                _project.LibraryManager.StoryScenePosition,
                _settings);
        }

        /// <summary>
        /// Opens the settings window without naming a tab, unlike the license and guide variants
        /// below, which pass a tab header.
        /// </summary>
        [RelayCommand]
        private void OpenSettings()
        {
            SettingsWindow.OpenOrFocus(
                WindowResolver?.Invoke(),
                _project,
                _settings,
                _themeService,
                _mutationEvents,
                _spellChecker,
                _licenseService,
                _projectLifecycle,
                statusNotifications: _statusNotifications);
        }

        /// <summary>
        /// Same call as OpenSettings, but passes "License" as the tab header.
        /// </summary>
        private void OpenLicenseSettings()
        {
            SettingsWindow.OpenOrFocus(
                WindowResolver?.Invoke(),
                _project,
                _settings,
                _themeService,
                _mutationEvents,
                _spellChecker,
                _licenseService,
                _projectLifecycle,
                "License",
                _statusNotifications);
        }

        /// <summary>
        /// Created on first access, with ActivateGuideStep as its step callback. Because creation
        /// happens once, the PropertyChanged handler is attached only once.
        /// </summary>
        public DesktopGuidedTourViewModel DesktopGuide
        {
            get
            {
                if (_desktopGuide != null)
                    return _desktopGuide;

                _desktopGuide = new DesktopGuidedTourViewModel(ActivateGuideStep);
                _desktopGuide.PropertyChanged += OnDesktopGuideStateChanged;
                return _desktopGuide;
            }
        }

        [RelayCommand]
        private void OpenDesktopGuide()
        {
            // Opens the topic list positioned at the step that matches what the user is looking at
            // now.
            DesktopGuide.OpenTopicsAtStep(ResolveContextualGuideStepId());
        }

        /// <summary>
        /// Example: Workspace with a non-blank canvas search gives "workspace-search". A section
        /// not listed here, or a null one, gives "getting-started".
        /// </summary>
        private string ResolveContextualGuideStepId()
        {
            return ActiveSection switch
            {
                "Workspace" =>
                    string.IsNullOrWhiteSpace(Canvas.SearchQuery)
                        ? "workspace-canvas"
                        : "workspace-search",

                "Corkboard" =>
                    string.IsNullOrWhiteSpace(Corkboard.SearchQuery)
                        ? "corkboard-overview"
                        : "corkboard-search",

                "Library" =>
                    ResolveLibraryGuideStepId(),

                "Map" =>
                    "map-world",

                "Analytics" =>
                    ResolveAnalyticsGuideStepId(),

                "Goals" =>
                    "goals-daily",

                "BetaReading" =>
                    "beta-reading-create-sheet",

                _ =>
                    "getting-started"
            };
        }

        /// <summary>
        /// A scene editor takes precedence over the category: write mode wins over the rendered
        /// body, and neither gives the plan step. Without a scene editor, a null category falls
        /// through to "library-structure".
        /// </summary>
        private string ResolveLibraryGuideStepId()
        {
            if (Library.ActiveEditor is SceneEditorViewModel scene)
            {
                if (scene.ShowWriteMode)
                    return "library-writer";

                if (scene.ShowRenderedBody)
                    return "read-mode";

                return "scenes-and-beats";
            }

            return Library.ActiveCategory?.ShortName switch
            {
                "Tags" =>
                    "tags",

                "Metrics" or "Markers" =>
                    "metrics",

                "Outcomes" =>
                    "library-consequences",

                "Scenes" =>
                    "scenes-and-beats",

                "Traits" =>
                    "library-trait-relationships",

                _ =>
                    "library-structure"
            };
        }

        /// <summary>
        /// Uses the same index layout that PrepareGuideAnalyticsTarget sets. Example: section 3,
        /// timelines tab 1, outcomes tab 1 gives "analytics-path-relationships". An arcs tab of 3
        /// or higher gives "analytics-threads".
        /// </summary>
        private string ResolveAnalyticsGuideStepId()
        {
            var analytics = Analytics;

            return analytics.ActiveSectionIndex switch
            {
                0 =>
                    analytics.GraphPane.IsTraitLensApplicable
                        ? "analytics-trait-lens"
                        : "analytics-links",

                1 =>
                    analytics.ActiveArcsTabIndex switch
                    {
                        0 =>
                            "analytics-metrics",

                        1 =>
                            "analytics-fortunes",

                        2 =>
                            "analytics-relationships",

                        _ =>
                            "analytics-threads"
                    },

                2 =>
                    analytics.ActivePresenceTabIndex == 0
                        ? "analytics-presence-heatmap"
                        : "analytics-presence-bars",

                3 =>
                    analytics.ActiveTimelinesTabIndex switch
                    {
                        0 =>
                            "analytics-timeline-routes",

                        1 =>
                            analytics.ActiveOutcomesTabIndex switch
                            {
                                0 => "analytics-path-tags",
                                1 => "analytics-path-relationships",
                                _ => "analytics-path-outcomes"
                            },

                        _ =>
                            "analytics-path-order"
                    },

                4 =>
                    analytics.CoveragePane.ActiveDetailsTabIndex switch
                    {
                        CoveragePaneViewModel.ExploreTabIndex => "analytics-details-explore",
                        CoveragePaneViewModel.NotesTabIndex => "analytics-details-notes",
                        CoveragePaneViewModel.IgnoredTabIndex => "analytics-details-ignored",
                        CoveragePaneViewModel.ReferenceTabIndex => "analytics-reference",
                        _ => "analytics-details"
                    },

                5 =>
                    analytics.ActiveManuscriptTabIndex switch
                    {
                        0 => "analytics-manuscript-word-count",
                        1 => "analytics-manuscript-stats",
                        _ => "analytics-manuscript-passages"
                    },

                _ =>
                    "analytics-overview"
            };
        }

        private void OnDesktopGuideStateChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs eventArguments)
        {
            // Any close of the guide also hides the startup tutorial.
            if (eventArguments.PropertyName == nameof(DesktopGuidedTourViewModel.IsOpen) &&
                !DesktopGuide.IsOpen)
            {
                IsStartupTutorialVisible = false;
            }

            // The pattern "is IsOpen or IsBrowsingTopics" is tested first, then the state
            // condition. So transient surfaces close when either property changes and the guide is
            // either closed or back in the topic list.
            if (eventArguments.PropertyName is nameof(DesktopGuidedTourViewModel.IsOpen) or
                nameof(DesktopGuidedTourViewModel.IsBrowsingTopics) &&
                (!DesktopGuide.IsOpen || DesktopGuide.IsBrowsingTopics))
            {
                CloseGuideTransientSurfaces();
            }
        }

        /// <summary>
        /// Availability is reset to false first, so an earlier step's true value does not carry
        /// over while this step's surfaces are prepared.
        /// </summary>
        private void ActivateGuideStep(GuidedTourStep step)
        {
            DesktopGuide.SetCurrentTargetAvailability(false);

            // Quick Open stays open only for the two steps that point at it; any other step closes
            // it.
            if (IsQuickOpenOpen &&
                step.Id is not ("quick-open" or "library-quick-open-relationships"))
            {
                CloseQuickOpen();
            }

            // The settings window is closed for every non-settings step, and also for
            // "return-to-guide" even though that step belongs to the settings section.
            if (step.SectionId != "settings" || step.Id == "return-to-guide")
                SettingsWindow.CloseOpenInstance();

            // These two steps need no navigation, so they report their target present and stop.
            if (step.Id == "project-starters")
            {
                DesktopGuide.SetCurrentTargetAvailability(true);
                return;
            }

            if (step.Id == "return-to-guide")
            {
                DesktopGuide.SetCurrentTargetAvailability(true);
                return;
            }

            if (step.SectionId == "settings")
            {
                // Unknown settings step ids fall back to the "Writing" tab.
                var settingsTabHeader = step.Id switch
                {
                    "section-navigation" => "Sections",
                    "appearance-settings" => "Appearance",
                    "export-docx" or "share-project-website" => "Export",
                    "autosave-and-backups" => "Backups",
                    _ => "Writing"
                };

                OpenGuideSettings(settingsTabHeader);
                DesktopGuide.SetCurrentTargetAvailability(false);
                return;
            }

            // An unknown section id gives null, which skips navigation and makes the switch below
            // report the target unavailable.
            var sectionName = step.SectionId switch
            {
                "workspace" => "Workspace",
                "corkboard" => "Corkboard",
                "map" => "Map",
                "analytics" => "Analytics",
                "goals" => "Goals",
                "beta-reading" => "BetaReading",
                "library" => "Library",
                // Reading is scene-level and lives in the Library surface.
                "read" => "Library",
                _ => null
            };

            if (sectionName != null)
                NavigateToSection(sectionName);

            // Navigation happens before preparation, so each Prepare method acts on the section
            // now shown.
            var targetAvailable = sectionName switch
            {
                "Library" =>
                    PrepareGuideLibraryTarget(step),

                "Analytics" =>
                    PrepareGuideAnalyticsTarget(step),

                "Workspace" =>
                    PrepareGuideWorkspaceTarget(step),

                "Corkboard" =>
                    PrepareGuideCorkboardTarget(step),

                "Map" =>
                    PrepareGuideMapTarget(),

                "Goals" =>
                    PrepareGuideGoalsTarget(),

                "BetaReading" =>
                    true,

                _ =>
                    false
            };
            DesktopGuide.SetCurrentTargetAvailability(targetAvailable);
        }

        /// <summary>
        /// Opens settings at the given tab header with the same services as OpenSettings.
        /// </summary>
        private void OpenGuideSettings(string tabHeader)
        {
            SettingsWindow.OpenOrFocus(
                WindowResolver?.Invoke(),
                _project,
                _settings,
                _themeService,
                _mutationEvents,
                _spellChecker,
                _licenseService,
                _projectLifecycle,
                tabHeader,
                _statusNotifications);
        }

        /// <summary>
        /// Closes Quick Open if it is showing and closes any open settings window.
        /// </summary>
        private void CloseGuideTransientSurfaces()
        {
            if (IsQuickOpenOpen)
                CloseQuickOpen();

            SettingsWindow.CloseOpenInstance();
        }

        private bool PrepareGuideLibraryTarget(GuidedTourStep step)
        {
            // Read before the category is prepared, so it holds the scene that was being edited
            // when the step started.
            var scenePreference = (Library.ActiveEditor is SceneEditorViewModel activeScene)
                ? activeScene.Id
                : default(Guid?);

            // The category is chosen by the step's CueId, while the switch below uses step.Id.
            // Every cue opens Tags, Metrics, Notes or Scenes, and unknown cues get Scenes.
            var categoryName = step.CueId switch
            {
                "library-tags" => "Tags",
                "library-trait-relationships" or "library-trait-filters" => "Tags",
                "quick-open-relationships" => "Tags",
                "library-metrics" => "Metrics",
                "library-breadcrumbs" => "Tags",
                "library-import" => "Notes",
                "library-reader" => "Scenes",
                "library-categories" => "Scenes",
                "library-timeline-picker" => "Scenes",
                "library-consequences" => "Scenes",
                "library-beat-suggest" => "Scenes",
                "read-controls" or "read-surface" => "Scenes",
                _ => "Scenes"
            };

            // If the category cannot be prepared, the step reports unavailable and none of its
            // step-specific actions run.
            if (!Library.PrepareForGuideCategory(categoryName))
                return false;

            switch (step.Id)
            {
                case "quick-open" or "library-quick-open-relationships":
                    return TryOpenQuickOpen();

                // Availability is judged by whether a scene editor ended up active, not by
                // OpenSceneForGuide's return value.
                case "scenes-and-beats" or "library-consequences":
                    OpenSceneForGuide(scenePreference, ShowScenePlan);
                    return Library.ActiveEditor is SceneEditorViewModel;

                // This step also needs a selected beat, which is null when the scene has no event
                // beats.
                case "library-beat-suggest":
                    OpenSceneForGuide(scenePreference, ShowScenePlanWithSuggestedBeatExpanded);
                    return Library.ActiveEditor is SceneEditorViewModel manual
                        && manual.SelectedEventBeat != null;

                case "library-writer" or "library-formatting":
                    OpenSceneForGuide(scenePreference, ShowSceneWrite);
                    return Library.ActiveEditor is SceneEditorViewModel;

                // Available only if at least one location tag exists to open.
                case "library-breadcrumbs":
                    return OpenFirstLocationTagForGuideBreadcrumbs();

                case "library-trait-relationships":
                    return OpenFirstTagForGuideTraitRelationships();

                case "read-mode" or "draft-links":
                    OpenSceneForGuide(scenePreference, ShowSceneRead);
                    return Library.ActiveEditor is SceneEditorViewModel;

                // Other library steps are available once the category is prepared.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Opens the preferred scene, or else the first SceneData in StoryScenePosition, and
        /// applies the display mode. It returns false when no scene exists or navigation leaves no
        /// scene editor active.
        /// </summary>
        private bool OpenSceneForGuide(Guid? preferredSceneId, Action<SceneEditorViewModel> applyMode)
        {
            var sceneId = preferredSceneId ?? Library.Manager.StoryScenePosition
                .GetAllOfType<SceneData>()
                .FirstOrDefault()?.Id.Value;

            if (sceneId == null)
                return false;

            // The mode is applied only if navigation actually produced a scene editor.
            Library.NavigateToScene(sceneId.Value);
            if (Library.ActiveEditor is SceneEditorViewModel editor)
            {
                applyMode(editor);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Plan view turns both write mode and read view off.
        /// </summary>
        private static void ShowScenePlan(SceneEditorViewModel editor)
        {
            editor.ShowWriteMode = false;
            editor.ShowReadView = false;
        }

        /// <summary>
        /// Sets write mode only; ShowReadView keeps its previous value.
        /// </summary>
        private static void ShowSceneWrite(SceneEditorViewModel editor)
        {
            editor.ShowWriteMode = true;
        }

        private static void ShowSceneRead(SceneEditorViewModel editor)
        {
            editor.ShowWriteMode = false;
            editor.ShowReadView = true;
        }

        /// <summary>
        /// Prefers the first beat that has suggested tag chips, else the first beat. It leaves the
        /// selection null when there are no beats.
        /// </summary>
        private static void ShowScenePlanWithSuggestedBeatExpanded(SceneEditorViewModel editor)
        {
            ShowScenePlan(editor);
            editor.SelectedEventBeat =
                editor.EventBeats.FirstOrDefault(static beat => beat.SuggestedTagChips.Count > 0) ??
                editor.EventBeats.FirstOrDefault();
        }

        private bool OpenFirstLocationTagForGuideBreadcrumbs()
        {
            // Searches every tag folder in order and takes the first LocationTag found; false when
            // none exists.
            var location = Library.Manager.Tags.Items
                .SelectMany(static folder => folder.GetAllOfType<Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag>())
                .FirstOrDefault();

            if (location != null)
            {
                Library.NavigateToTag(location.Id.Value);
                return true;
            }

            return false;
        }

        private bool OpenFirstTagForGuideTraitRelationships()
        {
            // Any tag type qualifies here, so the first tag of the first folder that has one is
            // opened.
            var tag = Library.Manager.Tags.Items
                .SelectMany(static folder => folder.GetAllOfType<BaseTag>())
                .FirstOrDefault();

            if (tag == null)
                return false;

            Library.NavigateToTag(tag.Id.Value);
            return true;
        }

        /// <summary>
        /// Sets the section and tab indexes that ResolveAnalyticsGuideStepId reads back. Unknown
        /// step ids leave every index unchanged, and the target is always reported as available.
        /// </summary>
        private bool PrepareGuideAnalyticsTarget(GuidedTourStep step)
        {
            var analytics = Analytics;

            switch (step.Id)
            {
                case "analytics-links":
                case "analytics-overview":
                case "analytics-trait-lens":
                    analytics.ActiveSectionIndex = 0;
                    break;

                case "analytics-metrics":
                    analytics.ActiveSectionIndex = 1;
                    analytics.ActiveArcsTabIndex = 0;
                    break;

                case "analytics-fortunes":
                    analytics.ActiveSectionIndex = 1;
                    analytics.ActiveArcsTabIndex = 1;
                    break;

                case "analytics-relationships":
                    analytics.ActiveSectionIndex = 1;
                    analytics.ActiveArcsTabIndex = 2;
                    break;

                case "analytics-threads":
                    analytics.ActiveSectionIndex = 1;
                    analytics.ActiveArcsTabIndex = 3;
                    break;

                case "analytics-presence-heatmap":
                    analytics.ActiveSectionIndex = 2;
                    analytics.ActivePresenceTabIndex = 0;
                    break;

                case "analytics-presence-bars":
                    analytics.ActiveSectionIndex = 2;
                    analytics.ActivePresenceTabIndex = 1;
                    break;

                case "analytics-timeline-routes":
                    analytics.ActiveSectionIndex = 3;
                    analytics.ActiveTimelinesTabIndex = 0;
                    break;

                // Selects timelines tab 1 without touching ActiveOutcomesTabIndex, so the outcomes
                // tab stays as it was.
                case "analytics-timelines":
                    analytics.ActiveSectionIndex = 3;
                    analytics.ActiveTimelinesTabIndex = 1;
                    break;

                case "analytics-path-tags":
                    analytics.ActiveSectionIndex = 3;
                    analytics.ActiveTimelinesTabIndex = 1;
                    analytics.ActiveOutcomesTabIndex = 0;
                    break;

                case "analytics-path-relationships":
                    analytics.ActiveSectionIndex = 3;
                    analytics.ActiveTimelinesTabIndex = 1;
                    analytics.ActiveOutcomesTabIndex = 1;
                    break;

                case "analytics-path-outcomes":
                    analytics.ActiveSectionIndex = 3;
                    analytics.ActiveTimelinesTabIndex = 1;
                    analytics.ActiveOutcomesTabIndex = 2;
                    break;

                case "analytics-path-order":
                    analytics.ActiveSectionIndex = 3;
                    analytics.ActiveTimelinesTabIndex = 2;
                    break;

                case "analytics-details":
                case "analytics-details-notes":
                case "analytics-details-explore":
                case "analytics-details-ignored":
                case "analytics-reference":
                    analytics.ActiveSectionIndex = 4;

                    // The plain "analytics-details" id falls to the Review tab in the final else.
                    if (step.Id == "analytics-details-explore")
                        analytics.CoveragePane.ActiveDetailsTabIndex = CoveragePaneViewModel.ExploreTabIndex;
                    else if (step.Id == "analytics-details-notes")
                        analytics.CoveragePane.ActiveDetailsTabIndex = CoveragePaneViewModel.NotesTabIndex;
                    else if (step.Id == "analytics-details-ignored")
                        analytics.CoveragePane.ActiveDetailsTabIndex = CoveragePaneViewModel.IgnoredTabIndex;
                    else if (step.Id == "analytics-reference")
                        analytics.CoveragePane.ActiveDetailsTabIndex = CoveragePaneViewModel.ReferenceTabIndex;
                    else
                        analytics.CoveragePane.ActiveDetailsTabIndex = CoveragePaneViewModel.ReviewTabIndex;
                    break;

                case "analytics-manuscript-word-count":
                    analytics.ActiveSectionIndex = 5;
                    analytics.ActiveManuscriptTabIndex = 0;
                    break;

                case "analytics-manuscript-stats":
                    analytics.ActiveSectionIndex = 5;
                    analytics.ActiveManuscriptTabIndex = 1;
                    break;

                case "analytics-manuscript-passages":
                    analytics.ActiveSectionIndex = 5;
                    analytics.ActiveManuscriptTabIndex = 2;
                    break;
            }

            return true;
        }

        private bool PrepareGuideCorkboardTarget(GuidedTourStep step)
        {
            // The connect step needs at least two snippets; every other Corkboard step needs at
            // least one.
            var snippetCount = Corkboard.Corkboard.GetAllSnippets().Count;

            return step.Id switch
            {
                "corkboard-connect" => snippetCount > 1,
                "corkboard-overview" or "corkboard-search" => snippetCount > 0,
                _ => snippetCount > 0
            };
        }

        /// <summary>
        /// Every Workspace step points at the canvas stage, which is there as soon as the section
        /// shows; the consequences step also needs a choice connector to add an outcome to.
        /// </summary>
        private bool PrepareGuideWorkspaceTarget(GuidedTourStep step)
        {
            return step.Id switch
            {
                "workspace-consequences" => _scope.Project.WorkspaceManager.HasChoiceFocuses(),
                _ => true
            };
        }

        /// <summary>
        /// Available only while the Map section has an active map.
        /// </summary>
        private bool PrepareGuideMapTarget()
        {
            return Map.HasActiveMap;
        }

        /// <summary>
        /// Selects the goals tab before reporting the target present, which it always does.
        /// </summary>
        private bool PrepareGuideGoalsTarget()
        {
            Analytics.ActiveGoalsTabIndex = 2; // Daily goal
            return true;
        }

    }
}
