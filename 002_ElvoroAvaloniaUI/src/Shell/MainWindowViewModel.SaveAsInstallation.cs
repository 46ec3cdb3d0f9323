/*
 * Installs a new project location into the shell, undoes that install, and saves the current
 * project through SQLite. The two installation classes work the same way: they snapshot the
 * shell's outgoing state (project roots, window title, last project path and recent files) and
 * apply the new state. On failure they restore the snapshot and gather every restore error into
 * one AggregateException. Commit turns any later Rollback into a no-op.
 * EnsureSafeProjectForMutationAsync either saves in place or, for a quarantined scope, goes
 * through Save As, and it reports each failure kind through SqliteFailureReporter when set or
 * otherwise a dialog.
 */
#pragma warning disable IDE0060, SA1600, SA1602, S107, S1067, S2004, S6608
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.Viewer.Contracts;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands;
using Elvoro.VisualCore.Guidance;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering;
using Elvoro.Persistence;
using Elvoro.Persistence.Sqlite;
using Elvoro.VisualCore.Geometry;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shared.Reordering;
namespace Elvoro.AvaloniaUI.Shell
{
    public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
    {
        /// <summary>
        /// A reorder leaf: it can be dragged but never holds children or accepts drops; IsCurrent
        /// defaults to false.
        /// </summary>
        public sealed record SeriesWorkspaceChoice(Guid Id, string Name, bool IsCurrent = false) : IReorderNode
        {
            public bool IsContainer => false;

            public bool IsDragSource => true;

            public bool IsDropInto
            {
                get => false;
                // The setter discards the value, so IsDropInto always reads false whatever the
                // reorder code assigns.
                set { }
            }
        }

        private sealed partial class ShellScopeInstallation : IProjectScopeInstallation
        {
            /// <summary>
            /// Returns at once once committed or already rolled back, so repeated calls and calls
            /// after Commit do nothing.
            /// </summary>
            public void Rollback()
            {
                if (_committed || _rolledBack)
                {
                    return;
                }

                // The flag is set before any step runs, so even an incomplete rollback that throws
                // will not be retried by a later call.
                _rolledBack = true;
                var failures = new List<Exception>();
                CaptureRollback(() =>
                {
                    // Presentation is only reverted when an apply was attempted; otherwise the
                    // outgoing presentation was never replaced.
                    if (_applyAttempted)
                    {
                        _owner.ApplyScopePresentation(_outgoing);
                    }
                }, failures);
                // Each step runs in its own capture, so a throwing step does not stop the later
                // steps from restoring their state.
                CaptureRollback(_pathInstallation.Rollback, failures);
                CaptureRollback(() =>
                {
                    _owner.Library.ProjectRoot = _outgoingProjectRoot;
                    _owner.Map.ProjectRoot = _outgoingProjectRoot;
                    _owner.Corkboard.ProjectRoot = _outgoingProjectRoot;
                    _owner.BetaReading.ProjectRoot = _outgoingProjectRoot;
                    _owner.WindowTitle = _outgoingWindowTitle;
                    _owner._settings.Current.LastProjectPath = _outgoingLastProjectPath;
                    // Clearing and refilling from the snapshot restores both the contents and the
                    // order of the recent list; Apply then pushes the restored settings and the
                    // menu items are rebuilt from them.
                    _owner._settings.Current.RecentFiles.Clear();
                    foreach (var recent in _outgoingRecentFiles)
                    {
                        _owner._settings.Current.RecentFiles.Add(recent);
                    }
                    _owner._settings.Apply(_owner._settings.Current);
                    _owner.RebuildRecentProjectItems();
                }, failures);
                CaptureRollback(() => _owner._dockedEditorSlot.RestoreSnapshot(_dockSnapshot), failures);
                // This restore runs outside any capture, after the captured steps.
                _owner.IsProjectUnsafe = _outgoingUnsafe;
                if (failures.Count > 0)
                {
                    // Thrown only after every step has run, carrying all collected failures
                    // together.
                    throw new AggregateException("Shell project installation rollback was incomplete.", failures);
                }
            }

            /// <summary>
            /// Runs one rollback step and records its exception instead of letting it escape.
            /// </summary>
            private static void CaptureRollback(Action rollback, ICollection<Exception> failures)
            {
                try
                {
                    rollback();
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
            }

            /// <summary>
            /// Disposing releases the path installation only; it does not roll back shell state.
            /// </summary>
            public void Dispose()
            {
                _pathInstallation.Dispose();
            }
        }

        /// <summary>
        /// Save As counterpart: it installs a new project root and title, and it can undo them
        /// until committed.
        /// </summary>
        private sealed class ShellSaveAsInstallation : IProjectScopeInstallation
        {
            private MainWindowViewModel _owner;

            private ProjectPathService.IProjectPathInstallation _pathInstallation;

            private string _projectRoot;

            private readonly string? _outgoingProjectRoot;

            private readonly string? _outgoingWindowTitle;

            private readonly string? _outgoingLastProjectPath;

            private readonly string[] _outgoingRecentFiles;

            private bool _applied;

            private bool _committed;

            public ShellSaveAsInstallation(
                MainWindowViewModel owner,
                ProjectPathService.IProjectPathInstallation pathInstallation,
                string projectRoot)
            {
                _owner = owner;
                _pathInstallation = pathInstallation;
                _projectRoot = projectRoot;
                // The outgoing state is captured at construction, so the object must be created
                // before the shell is changed; ToArray copies the recent list so later edits to it
                // do not alter the snapshot.
                _outgoingProjectRoot = _owner.Library.ProjectRoot;
                _outgoingWindowTitle = _owner.WindowTitle;
                _outgoingLastProjectPath = _owner._settings.Current.LastProjectPath;
                _outgoingRecentFiles = _owner._settings.Current.RecentFiles.ToArray();
            }

            public void Apply()
            {
                // Marked applied before any work, so a failure partway through still lets Rollback
                // undo the steps that did run.
                _applied = true;
                try
                {
                    // Optional fault hook on the owner; when set and it throws, the catch below
                    // rolls back before the path is even applied.
                    _owner.SaveAsInstallationApplyFault?.Invoke();
                    _pathInstallation.Apply();
                    _owner.ApplyProjectRoot(_projectRoot, true);
                    _owner.UpdateWindowTitle(_projectRoot);
                }
                catch
                {
                    // If Rollback itself throws its AggregateException, that exception propagates
                    // instead of the original one.
                    Rollback();
                    throw;
                }
            }

            public void Commit()
            {
                // The path is committed first; _committed is only set if that succeeds, so a
                // failing path commit leaves Rollback still able to run.
                _pathInstallation.Commit();
                _committed = true;
            }

            public void Rollback()
            {
                // Nothing to undo before Apply or after Commit; resetting _applied below makes a
                // second call return here.
                if (_committed || !_applied)
                {
                    return;
                }

                _applied = false;
                var failures = new List<Exception>();
                // Order: the path is rolled back first, then the optional rollback fault hook
                // runs, then the shell settings are restored.
                Capture(_pathInstallation.Rollback, failures);
                var fault = _owner.SaveAsInstallationRollbackFault;
                if (fault is not null)
                {
                    Capture(fault, failures);
                }

                Capture(() =>
                {
                    _owner.Library.ProjectRoot = _outgoingProjectRoot;
                    _owner.Map.ProjectRoot = _outgoingProjectRoot;
                    _owner.Corkboard.ProjectRoot = _outgoingProjectRoot;
                    _owner.BetaReading.ProjectRoot = _outgoingProjectRoot;
                    _owner.WindowTitle = _outgoingWindowTitle;
                    _owner._settings.Current.LastProjectPath = _outgoingLastProjectPath;
                    _owner._settings.Current.RecentFiles.Clear();
                    foreach (var recent in _outgoingRecentFiles)
                    {
                        _owner._settings.Current.RecentFiles.Add(recent);
                    }
                    _owner._settings.Apply(_owner._settings.Current);
                    _owner.RebuildRecentProjectItems();
                }, failures);
                // The combined failure is raised only after all restore steps have had their turn.
                if (failures.Count > 0)
                {
                    throw new AggregateException("Save As shell rollback was incomplete.", failures);
                }
            }

            public void Dispose()
            {
                _pathInstallation.Dispose();
            }

            private static void Capture(Action action, ICollection<Exception> failures)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when the project was saved: either by a successful in-place save, or
        /// by whatever SaveAsSqliteAsync returns for a quarantined scope.
        /// </summary>
        private async Task<bool> EnsureSafeProjectForMutationAsync(Window? owner)
        {
            if (_scope.IsQuarantined)
            {
                // A quarantined scope is never saved in place; the user is sent through Save As
                // instead.
                return await SaveAsSqliteAsync(owner);
            }

            try
            {
                // A missing store context throws here and is handled by the catch below as an
                // ordinary save failure.
                var context = _scope.StoreContext ?? throw new InvalidOperationException("The active project has no SQLite context.");
                var result = await _projectLifecycle.SaveCurrentAsync();
                if (result is not null && result.IsSuccess)
                {
                    // A rootless context yields a null root, which is applied and shown in the
                    // title as no project path.
                    var saved = context.IsRootless ? null : context.RootPath;
                    ApplyProjectRoot(saved, true);
                    UpdateWindowTitle(saved);
                    return true;
                }

                // A conflict means the committed generation on disk changed; the project is left
                // as is and false is returned.
                if (result is not null && result.Outcome == ProjectStoreSaveOutcome.Conflict)
                {
                    if (SqliteFailureReporter is not null)
                    {
                        await SqliteFailureReporter(new InvalidOperationException(
                            "The project's committed generation changed on disk."));
                    }
                    else
                    {
                        await MessageDialog.NoticeAsync(
                            owner,
                            "Project Changed on Disk",
                            "Elvoro left the project untouched because its committed generation changed. " +
                            "Use Save As to preserve this session as a new copy.",
                            MessageTone.Warning,
                            "OK");
                    }

                    return false;
                }

                // StorageFailed gets its own message and a Danger tone; the text states that the
                // last committed project is preserved.
                if (result is not null && result.Outcome == ProjectStoreSaveOutcome.StorageFailed)
                {
                    if (SqliteFailureReporter is not null)
                    {
                        await SqliteFailureReporter(new InvalidOperationException(
                            "Save blocked by internal consistency error."));
                    }
                    else
                    {
                        await MessageDialog.NoticeAsync(
                            owner,
                            "Save Blocked",
                            "Save blocked by internal consistency error. The last committed project was preserved.",
                            MessageTone.Danger,
                            "OK");
                    }

                    return false;
                }

                // Any other outcome, including a null result, lands here; the result's technical
                // failure text is used when present, otherwise a default message.
                if (SqliteFailureReporter is not null)
                {
                    await SqliteFailureReporter(new InvalidOperationException(
                        result?.TechnicalFailure ?? "The SQLite transaction did not commit."));
                }
                else
                {
                    await MessageDialog.NoticeAsync(
                        owner,
                        "Could Not Save Project",
                        ComposeSaveFailureBody(),
                        MessageTone.Danger,
                        "OK");
                }

                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are logged, then reported the same way as a failed save, and the
                // method returns false rather than rethrowing.
                _log.LogError(ex, "SQLite project save failed");
                if (SqliteFailureReporter is not null)
                {
                    await SqliteFailureReporter(ex);
                }
                else
                {
                    await MessageDialog.NoticeAsync(
                        owner,
                        "Could Not Save Project",
                        ComposeSaveFailureBody(),
                        MessageTone.Danger,
                        "OK");
                }

                return false;
            }
        }

        public async Task CopyToClipboardAsync(string content)
        {
            // If the resolver, the window or its clipboard is null, nothing is copied and no error
            // is raised.
            var clipboard = WindowResolver?.Invoke()?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetValueAsync(DataFormat.Text, content);
            }
        }
    }
}
