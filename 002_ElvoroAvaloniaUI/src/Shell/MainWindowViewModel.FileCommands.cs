/*
 * Runs the main window's file commands: new, open, save and save-as for projects, plus every
 * export and the reader package and preview publishing. Each export resolves the window through
 * WindowResolver, takes its storage provider, suggests a file name from the project root's folder
 * name and a start folder from that root's parent, asks the user for a destination, writes the
 * output and then posts a status notice or warning. New and Open replace the startup landing when
 * it or the warm-up state is showing; otherwise they launch a peer window. Viewer exports turn a
 * choice of sections and books into a PublishViewerArtifactAsync call: either from a dialog, or
 * from the reading sheet's switches and the saved book setting.
 */
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Svg.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Elvoro.AppDomain;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AppDomain.Export.Scrivener;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Structures;
using Elvoro.Viewer.Contracts;
using Elvoro.Persistence.ReadableExport;
using Elvoro.Persistence.Sqlite;
using Elvoro.VisualCore;
using Elvoro.VisualCore.Geometry;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Shell.Files;
using Rect = Elvoro.VisualCore.Geometry.Rect;
using System.Linq;
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
	// ==============================
	// ---- HELPERS ----
	// ==============================
	
	private static Rect? FindGuideBranchPointBounds(WorkspaceManager workspace)
	{
		// Takes the first focus, in GetAllFocuses order, that has more than one outgoing route;
		// returns null when no focus branches.
		var focus = workspace.GetAllFocuses().FirstOrDefault(f => f.Outgoing.Items.Count > 1);
		if (focus is null)
		{
			return null;
		}

		var bounds = focus.Bounds;
		// Grows the focus bounds by each destination that can be found; routes to missing focuses
		// are skipped, so the result contains at least the branching focus.
		foreach (var route in focus.Outgoing.Items)
		{
			var destination = workspace.FindFocus(route.ToId);
			if (destination is not null)
			{
				bounds = bounds.Union(destination.Bounds);
			}
		}

		return bounds;
	}

	private static Rect? FindGuideReasonConnectorBounds(WorkspaceManager workspace)
	{
		// Flattens the outgoing routes of all focuses and picks the first one carrying at least
		// one consequence.
		var route = workspace.GetAllFocuses()
			.SelectMany(focus => focus.Outgoing.Items)
			.ToList()
			.FirstOrDefault(candidate => candidate.Consequences.Items.Count > 0);
		if (route is null)
		{
			return null;
		}

		var origin = workspace.FindFocus(route.FromId);
		var destination = workspace.FindFocus(route.ToId);
		// Both ends must resolve; a route pointing at a missing focus gives null rather than a
		// rectangle around one end.
		if (origin is null || destination is null)
		{
			return null;
		}

		return origin.Bounds.Union(destination.Bounds);
	}

	private string SanitizedExportProjectName()
	{
		var projectRoot = CurrentProjectRoot;
		// Trailing separators are trimmed first because GetFileName("/books/Saga/") returns an
		// empty string, while GetFileName("/books/Saga") returns "Saga".
		var fileName = string.IsNullOrWhiteSpace(projectRoot)
			? null
			: Path.GetFileName(projectRoot.TrimEnd(Path.DirectorySeparatorChar, '/'));
		// An unsaved project (blank root) or a root with no last segment falls back to the name
		// "story".
		if (string.IsNullOrWhiteSpace(fileName))
		{
			return "story";
		}

		var invalid = Path.GetInvalidFileNameChars();
		var builder = new StringBuilder(fileName.Length);
		foreach (var character in fileName)
		{
			// Each character the platform rejects in file names becomes an underscore; on Windows,
			// "Act 1: Rise" becomes "Act 1_ Rise".
			builder.Append(invalid.Contains(character) ? '_' : character);
		}

		return builder.Length == 0 ? "story" : builder.ToString();
	}

	/// <summary>
	/// Example: project root "/books/Saga/" with extension "md" suggests "Saga.md".
	/// </summary>
	private string SuggestedExportFileName(string extension) =>
		$"{SanitizedExportProjectName()}.{extension}";

	private async Task<IStorageFolder> SuggestedExportStartLocationAsync(IStorageProvider storage)
	{
		var projectRoot = CurrentProjectRoot;
		// The start folder is the folder that contains the project root, not the root itself, so
		// the picker opens beside the project.
		var directory = string.IsNullOrWhiteSpace(projectRoot)
			? null
			: Path.GetDirectoryName(projectRoot.TrimEnd(Path.DirectorySeparatorChar, '/'));
		// When the project has not been saved yet, CurrentProjectRoot is blank;
		// fall back to the user's documents folder.
		if (string.IsNullOrWhiteSpace(directory))
		{
			directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		}
		// Still blank when the documents folder is unavailable, and the picker then gets no
		// suggested location.
		if (string.IsNullOrWhiteSpace(directory))
		{
			return null;
		}

		try
		{
			// A relative or malformed directory makes the Uri constructor throw, and that
			// exception is swallowed below.
			return await storage.TryGetFolderFromPathAsync(new Uri(directory));
		}
		catch (Exception)
		{
			// A suggested start location is only advisory.  A platform/storage
			// provider failure must not make Export fail before the user can
			// choose a destination.
			return null;
		}
	}

	private void NotifyExportSucceeded(string displayName, string localPath)
	{
		var message = $"Exported {displayName}";
		// localPath is null when the picked item has no local file-system path; the notice then
		// has no reveal action.
		if (localPath is not null)
		{
			// The action reveals the written file or folder in the system file manager.
			_statusNotifications.Notify(
				message,
				"Show in folder",
				() => FileSystemReveal.Reveal(localPath));
		}
		else
		{
			_statusNotifications.Notify(message);
		}
	}

	private void NotifyExportFailed(string message)
	{
		// Failures appear as a non-blocking warning, not as a modal dialog.
		_statusNotifications.Warn(message);
	}

	private async Task SaveExportedMarkdownAsync(string content)
	{
		// Without a window or storage provider no picker can be shown, so the export ends with no
		// notice.
		var window = WindowResolver?.Invoke();
		var storage = window?.StorageProvider;
		if (storage is null)
		{
			return;
		}

		// Offers both .md and .txt; the content written is the same whichever the user picks.
		var options = new FilePickerSaveOptions
		{
			Title = "Export as CommonMark",
			SuggestedFileName = SuggestedExportFileName("md"),
			SuggestedStartLocation = await SuggestedExportStartLocationAsync(storage),
			DefaultExtension = "md",
			FileTypeChoices = new[]
			{
				new FilePickerFileType("CommonMark Draft") { Patterns = new[] { "*.md" } },
				new FilePickerFileType("Plain Text") { Patterns = new[] { "*.txt" } }
			}
		};
		// A null result means the user cancelled the picker.
		var file = await storage.SaveFilePickerAsync(options);
		if (file is null)
		{
			return;
		}
		try
		{
			var path = file.TryGetLocalPath();
			// The write runs on a thread-pool thread so the UI stays responsive; any exception
			// from it, including one caused by the path, ends in the failure notice.
			await Task.Run(() => Elvoro.AppDomain.GlobalSupport.AtomicFileWriter.WriteAllText(path!, content));
			// file.Name is the display name; the local path is queried again for the reveal
			// action.
			NotifyExportSucceeded(file.Name, file.TryGetLocalPath());
		}
		catch (Exception)
		{
			NotifyExportFailed("Elvoro could not write the CommonMark draft. No incomplete file was saved.");
		}
	}

	private async Task SaveExportedDocxAsync(byte[] bytes)
	{
		var window = WindowResolver?.Invoke();
		var storage = window?.StorageProvider;
		if (storage is null)
		{
			return;
		}

		// Same flow as the CommonMark save, with binary content and a single docx choice.
		var options = new FilePickerSaveOptions
		{
			Title = "Export as Word Document",
			SuggestedFileName = SuggestedExportFileName("docx"),
			SuggestedStartLocation = await SuggestedExportStartLocationAsync(storage),
			DefaultExtension = "docx",
			FileTypeChoices = new[] { new FilePickerFileType("Word Document") { Patterns = new[] { "*.docx" } } }
		};
		var file = await storage.SaveFilePickerAsync(options);
		if (file is null)
		{
			return;
		}
		try
		{
			var path = file.TryGetLocalPath();
			// The bytes are written as passed in; nothing here validates them as a document.
			await Task.Run(() => Elvoro.AppDomain.GlobalSupport.AtomicFileWriter.WriteAllBytes(path!, bytes));
			NotifyExportSucceeded(file.Name, file.TryGetLocalPath());
		}
		catch (Exception)
		{
			NotifyExportFailed("Elvoro could not write the Word document. No incomplete file was saved.");
		}
	}

	private async Task SaveExportedFountainAsync(string content)
	{
		var window = WindowResolver?.Invoke();
		var storage = window?.StorageProvider;
		if (storage is null)
		{
			return;
		}

		var options = new FilePickerSaveOptions
		{
			Title = "Export as Fountain",
			SuggestedFileName = SuggestedExportFileName("fountain"),
			SuggestedStartLocation = await SuggestedExportStartLocationAsync(storage),
			DefaultExtension = "fountain",
			FileTypeChoices = new[] { new FilePickerFileType("Fountain Screenplay") { Patterns = new[] { "*.fountain" } } }
		};
		// A null result means the picker was cancelled and nothing is written.
		var file = await storage.SaveFilePickerAsync(options);
		if (file is null)
		{
			return;
		}
		try
		{
			// The Fountain export service already produces the finished screenplay text, so it is
			// written as given.
			var path = file.TryGetLocalPath();
			await Task.Run(() => Elvoro.AppDomain.GlobalSupport.AtomicFileWriter.WriteAllText(path!, content));
			NotifyExportSucceeded(file.Name, file.TryGetLocalPath());
		}
		catch (Exception)
		{
			NotifyExportFailed("Elvoro could not write the Fountain screenplay. No incomplete file was saved.");
		}
	}

	private async Task SaveExportedScrivenerTransferAsync(
		Elvoro.AppDomain.Export.Scrivener.ScrivenerTransferPlan plan)
	{
		var window = WindowResolver?.Invoke();
		var storage = window?.StorageProvider;
		if (storage is null)
		{
			return;
		}

		// Asks for a parent folder; the transfer is created as a new named subfolder inside it,
		// never written into the chosen folder itself.
		var destinationFolders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = "Choose Where to Create the Scrivener Transfer",
			AllowMultiple = false,
			SuggestedStartLocation = await SuggestedExportStartLocationAsync(storage)
		});
		// A cancelled picker gives an empty list, and a folder with no local path gives null;
		// either one ends the export.
		var rootPath = destinationFolders.Count == 0
			? null
			: destinationFolders[0].TryGetLocalPath();
		if (string.IsNullOrWhiteSpace(rootPath))
		{
			return;
		}

		// The folder name is the sanitized project name plus a fixed suffix, passed through
		// PortableName, so an unsaved project gives a name that starts with "story".
		var exportFolderName = ScrivenerExportService.PortableName(
			$"{SanitizedExportProjectName()} - Scrivener Transfer");
		var exportRoot = Path.Combine(rootPath, exportFolderName);
		// An existing file or folder at that path stops the export with a warning, so existing
		// content is never merged into or replaced.
		if (Directory.Exists(exportRoot) || File.Exists(exportRoot))
		{
			await MessageDialog.NoticeAsync(
				window,
				"Transfer Folder Already Exists",
				$"\"{exportFolderName}\" already exists at that location. Rename or remove it, then try again.",
				MessageTone.Warning);
			return;
		}

		try
		{
			// Publishing runs with no cancellation token; any exception becomes the warning notice
			// below.
			await DesktopDocumentExportPublisher.Default.PublishScrivenerTransferAsync(
				exportRoot,
				plan,
				CancellationToken.None);
			NotifyExportSucceeded(exportFolderName, exportRoot);
		}
		catch (Exception)
		{
			NotifyExportFailed(
				"Elvoro could not write the Scrivener transfer. No incomplete transfer folder was published.");
		}
	}

	private async Task SaveExportedProjectWebsiteAsync()
	{
		var window = WindowResolver?.Invoke();
		var storage = window?.StorageProvider;
		if (storage is null)
		{
			return;
		}

		// PublishProjectHtmlAsync is a delegate on the export view model; when it is unset,
		// website export returns quietly.
		var publish = Export.PublishProjectHtmlAsync;
		if (publish is null)
		{
			return;
		}

		// The options choose between a site folder and a single HTML file, and they go unchanged
		// to the publisher.
		var options = Export.BuildWebsiteOptions();
		string destinationPath;
		string displayName;

		if (options.PublishAsFolder)
		{
			// Folder mode: the user picks a parent folder, and the site is created in a new
			// subfolder inside it.
			var parents = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
			{
				Title = "Choose Where to Create the Story Website",
				AllowMultiple = false,
				SuggestedStartLocation = await SuggestedExportStartLocationAsync(storage)
			});
			var destinationParent = parents.FirstOrDefault()?.TryGetLocalPath();
			if (string.IsNullOrWhiteSpace(destinationParent))
			{
				return;
			}

			// The subfolder is named after the suggested file name without its extension, so
			// "Saga.html" gives the folder "Saga".
			displayName = Path.GetFileNameWithoutExtension(SuggestedExportFileName("html"));
			destinationPath = Path.Combine(destinationParent, displayName);
		}
		else
		{
			// File mode: the picked file path is the destination, and the file's name appears in
			// the notice.
			var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
			{
				Title = "Export Story Presentation",
				SuggestedFileName = SuggestedExportFileName("html"),
				SuggestedStartLocation = await SuggestedExportStartLocationAsync(storage),
				DefaultExtension = "html",
				FileTypeChoices = new[] { ExportHtmlFileType }
			});
			destinationPath = file?.TryGetLocalPath();
			if (string.IsNullOrWhiteSpace(destinationPath))
			{
				return;
			}
			displayName = file!.Name;
		}

		// Both kinds are checked in both modes, because a save picker can return an existing file
		// once the user confirms replacing it, and folder mode can collide with an existing
		// folder.
		if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
		{
			await MessageDialog.NoticeAsync(
				window,
				"Website Destination Exists",
				"Choose a new name or location. Story presentation exports never replace existing files or folders.",
				MessageTone.Warning);
			return;
		}

		try
		{
			// The current UTC time is passed to the publisher along with the destination and
			// options.
			await publish(destinationPath, DateTimeOffset.UtcNow, options, CancellationToken.None);
			NotifyExportSucceeded(displayName, destinationPath);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception)
		{
			// Cancellation is ignored above; any other failure shows a modal danger dialog, unlike
			// the warning toast the other exports use.
			await MessageDialog.NoticeAsync(
				window,
				"Could Not Export Story Presentation",
				"Elvoro could not create the story presentation. The current project remains open and unchanged.",
				MessageTone.Danger);
		}
	}

	private async Task CopyExportedTextAsync(string content)
	{
		// Copies to the window's clipboard; with no window or clipboard the copy is skipped and no
		// notice appears.
		var clipboard = WindowResolver?.Invoke()?.Clipboard;
		if (clipboard is not null)
		{
			await clipboard.SetTextAsync(content);
		}
	}

	// ==============================
	// ---- COMMANDS ----
	// ==============================

	[RelayCommand]
	private async Task NewProject()
	{
		var window = WindowResolver?.Invoke();
		if (window is null)
		{
			return;
		}

		// A null selection means the template dialog was dismissed.
		var selection = await _newProjectTemplateDialog.ChooseAsync(window);
		if (selection is null)
		{
			return;
		}

		// Selecting Project ▸ New while the startup/landing destination is
		// visible replaces that destination; otherwise the new project opens
		// in a peer window.
		if (IsWarmingUp || IsStartupLandingVisible)
		{
			await ApplyNewProjectSelection(selection, window);
			return;
		}

		// When set, the override replaces the real launcher; a false return is the only case that
		// shows the error dialog.
		var launch = NewProjectWindowLauncherOverride
			?? AppRelauncher.TryLaunchNewProjectWindow;
		if (!launch(selection))
		{
			await MessageDialog.NoticeAsync(
				window,
				"Could Not Create Project",
				"Elvoro could not open a new window. The current project remains open.",
				MessageTone.Danger);
		}
	}

	private async Task ApplyNewProjectSelection(
		NewProjectSelection selection,
		Window window)
	{
		// Selection kinds are checked in order: manuscript import, project import, sample, then
		// template; the first match returns.
		if (selection.IsManuscriptImport)
		{
			var imported = await ImportManuscriptDocument(
				ManuscriptImportDestination.WorkspaceScenes,
				"Import manuscript as new project",
				CancellationToken.None,
				selection.ImportFormat);
			if (imported)
			{
				// Only a successful import shows the tutorial; otherwise the startup state is left
				// as it was.
				IsStartupTutorialVisible = true;
			}
			return;
		}

		if (selection.IsScrivenerImport)
		{
			var imported = await ImportScrivenerProject(
				ManuscriptImportDestination.WorkspaceScenes,
				"Import Scrivener project as new project",
				CancellationToken.None);
			if (imported)
			{
				IsStartupTutorialVisible = true;
			}
			return;
		}

		if (selection.IsSample)
		{
			if (await CreateSampleProjectFromDialogAsync(selection.SampleId, window))
			{
				// A sample that was not created leaves the startup presentation visible.
				HideStartupPresentation();
			}
			return;
		}

		// On a false result nothing about the startup landing or tutorial changes.
		if (!await SwitchToNewProjectAsync(window, selection.Template))
		{
			return;
		}

		IsStartupLandingVisible = false;
		IsStartupTutorialVisible = true;
	}

	[RelayCommand]
	private async Task OpenProject(CancellationToken cancellationToken)
	{
		var window = WindowResolver?.Invoke();
		if (window is null)
		{
			return;
		}

		var wasWarmingUp = IsWarmingUp;
		// Captured before the chooser runs, so the finally block knows whether this command began
		// from the startup state.
		var returnToLandingOnFailure = wasWarmingUp || IsStartupLandingVisible;
		var opened = false;
		try
		{
			// The override, when set, replaces the path service's folder chooser.
			var root = OpenProjectRootChooserOverride is not null
				? await OpenProjectRootChooserOverride(window)
				: await _pathService.ChooseOpenRootAsync(window);
			// A cancellation requested while the chooser was open is thrown here and swallowed by
			// the filtered catch below.
			cancellationToken.ThrowIfCancellationRequested();
			if (root is null)
			{
				return;
			}

			// The flags are read again after the chooser returns; an open workspace sends the
			// chosen root to a peer window.
			if (!IsWarmingUp && !IsStartupLandingVisible)
			{
				// A project is already open here, so the chosen project opens
				// in a peer window instead of replacing the current workspace.
				var launch = NewWindowLauncherOverride ?? AppRelauncher.TryLaunchNewWindow;
				if (!launch(root))
				{
					await MessageDialog.NoticeAsync(
						window,
						"Could Not Open Project",
						"Elvoro could not open a new window for this project. The current project remains open.",
						MessageTone.Danger);
				}

				return;
			}

			// The chosen root is opened as a rooted store, replacing the landing in this window.
			opened = await OpenSqliteProjectAsync(
				root,
				isRootless: false,
				window,
				cancellationToken);

			if (opened)
			{
				HideStartupPresentation();
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		finally
		{
			// Any exit without a successful open (a dismissed chooser, a cancellation or an error)
			// shows the landing again if the command began from the startup state;
			// non-cancellation exceptions still propagate after this runs.
			if (!opened && returnToLandingOnFailure)
			{
				ShowStartupLanding(false);
			}
		}
	}

	[RelayCommand]
	private async Task Save()
	{
		var window = WindowResolver?.Invoke();
		if (window is null)
		{
			return;
		}

		// A quarantined scope or a rootless store goes to Save As, which asks for a location,
		// instead of saving in place.
		if (_scope.IsQuarantined || _scope.StoreContext?.IsRootless == true)
		{
			await SaveAs();
			return;
		}

		await SaveCurrentSqliteAsync(window);
	}

	[RelayCommand]
	private async Task SaveAs()
	{
		var window = WindowResolver?.Invoke();
		if (window is null)
		{
			return;
		}

		await SaveAsSqliteAsync(window);
	}

	[RelayCommand]
	private Task ExportViewer(CancellationToken cancellationToken) =>
		ExportViewerCore(cancellationToken);

	private async Task<bool> ExportViewerCore(CancellationToken cancellationToken)
	{
		var window = WindowResolver?.Invoke();
		if (window is null)
		{
			return false;
		}

		try
		{
			// The list starts with an "All books" entry whose id is null, then one entry per
			// workspace that uses its name for both labels.
			var publishBooks = new[]
				{
					new ViewerPublishBookOption(null, "All books", "All books")
				}
				.Concat(_project.Workspaces.Select(workspace =>
					new ViewerPublishBookOption(workspace.Id, workspace.Name, workspace.Name)))
				.ToArray();
			// The dialog starts from the current ViewerInclusion; a null result means it was
			// dismissed.
			var publishChoice = await ViewerPublishScopeDialog.ChooseAsync(
				window,
				publishBooks,
				ViewerInclusion);
			if (publishChoice is null)
			{
				return false;
			}

			var selectedSections = publishChoice.IncludedSections;

			var destinationPath = await _pathService.ChooseViewerArtifactDestinationAsync(window, cancellationToken);
			if (destinationPath is null)
			{
				return false;
			}

			// Review instructions are left out here; the reader package paths pass true.
			await PublishViewerArtifactAsync(
				destinationPath,
				selectedSections,
				publishChoice.SelectedBookIds,
				includeReviewInstructions: false,
				cancellationToken);
			_statusNotifications.Notify(
				$"Exported {Path.GetFileName(destinationPath)}",
				"Show in folder",
				() => FileSystemReveal.Reveal(destinationPath));
			return true;
		}
		catch (OperationCanceledException)
		{
			// Cancellation at any step returns false without a message.
			return false;
		}
		catch (Exception ex)
		{
			// The error is logged before the dialog so the details survive beyond the generic
			// message.
			_log.LogError(ex, "Viewer artifact export failed");
			await MessageDialog.NoticeAsync(
				window,
				"Could Not Export Viewer",
				"Elvoro could not create the Viewer artifact. The current project remains open and unchanged.",
				MessageTone.Danger);
			return false;
		}
	}

	private async Task<string> PreviewReviewArtifact(CancellationToken cancellationToken)
	{
		// Example: a project id gives <temp>/<AppName>/Preview/<32 hex digits>.thrv, so each
		// preview of the same project reuses one path.
		var destinationPath = ResolvePreviewArtifactPath(_project.Id.Value);
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
			// Removes the previous preview at that path before publishing again.
			Elvoro.AppDomain.GlobalSupport.BestEffortPathCleanup.DeleteFile(destinationPath);

			var publishChoice = CreateSheetViewerPublishChoice();
			await PublishViewerArtifactAsync(
				destinationPath,
				publishChoice.IncludedSections,
				publishChoice.SelectedBookIds,
				includeReviewInstructions: true,
				cancellationToken);
			return destinationPath;
		}
		catch (OperationCanceledException)
		{
			// Returns null on cancellation or any failure; errors are only logged, so callers must
			// treat null as "no preview".
			return null;
		}
		catch (Exception ex)
		{
			_log.LogError(ex, "Story preview export failed");
			return null;
		}
	}

	/// <summary>
	/// The N format writes the Guid as 32 hex digits without hyphens.
	/// </summary>
	private static string ResolvePreviewArtifactPath(Guid projectId) =>
		Path.Combine(Path.GetTempPath(), AppName, "Preview", $"{projectId:N}.thrv");

	private async Task<bool> ExportViewerWithReview(CancellationToken cancellationToken)
	{
		var window = WindowResolver?.Invoke();
		if (window is null)
		{
			return false;
		}

		// A never-saved project cannot be sent to readers, so say so up front.
		if (_pathService.CurrentProjectRoot is null)
		{
			await MessageDialog.NoticeAsync(
				window,
				"Save First",
				"A reader package cannot be exported until the project is saved. Save the project, then send it to readers.",
				MessageTone.Warning);
			return false;
		}

		try
		{
			// Sections and book come from the reading sheet and saved settings, not from a dialog
			// as in ExportViewerCore.
			var publishChoice = CreateSheetViewerPublishChoice();
			var destinationPath = await _pathService.ChooseViewerArtifactDestinationAsync(window, cancellationToken);
			if (destinationPath is null)
			{
				return false;
			}

			// Unlike ExportViewerCore, review instructions are included in the artifact.
			await PublishViewerArtifactAsync(
				destinationPath,
				publishChoice.IncludedSections,
				publishChoice.SelectedBookIds,
				includeReviewInstructions: true,
				cancellationToken);
			_statusNotifications.Notify(
				$"Exported {Path.GetFileName(destinationPath)}",
				"Show in folder",
				() => FileSystemReveal.Reveal(destinationPath));
			return true;
		}
		catch (OperationCanceledException)
		{
			return false;
		}
		catch (Exception ex)
		{
			_log.LogError(ex, "Viewer artifact export failed");
			await MessageDialog.NoticeAsync(
				window,
				"Could Not Export Viewer",
				"Elvoro could not create the Viewer artifact. The current project remains open and unchanged.",
				MessageTone.Danger);
			return false;
		}
	}

	/// <summary>
	/// The sections a beta reader package carries, from the reading sheet's two switches: the
	/// manuscript always; the Library tab with what hangs off it (articles, notes, prose links,
	/// metrics, outcomes, images); the Workspace. The writer's own planning (beats, summaries,
	/// scene notes, draft comments) never travels in a reader package.
	/// </summary>
	private static IReadOnlyCollection<ViewerSectionKind> ResolveReaderPackageSections(
		bool includeLibrary,
		bool includeWorkspace)
	{
		var kinds = new List<ViewerSectionKind>();
		if (includeLibrary)
		{
			// The Library switch adds all seven library-related kinds as one group.
			kinds.AddRange(
			[
				ViewerSectionKind.Library,
				ViewerSectionKind.TagArticles,
				ViewerSectionKind.BackgroundNotes,
				ViewerSectionKind.Annotations,
				ViewerSectionKind.Metrics,
				ViewerSectionKind.Consequences,
				ViewerSectionKind.Images,
			]);
		}

		if (includeWorkspace)
		{
			// The Workspace switch adds only the Workspace section.
			kinds.Add(ViewerSectionKind.Workspace);
		}

		// The assembled list goes to Normalize; with both switches off, that list is empty.
		return ViewerArtifactContract.Normalize(kinds);
	}

	private ViewerPublishChoice CreateSheetViewerPublishChoice()
	{
		// The saved book id is used only if it parses as a Guid and still matches a workspace;
		// missing settings, an unparsable id or a removed book all give null.
		var preferredBookId =
			Guid.TryParse(
				(_settings.Current.ExportDefaults.ReaderPackageViewer
					?? new ViewerExportSettings()).SelectedBookId,
				out var parsedBookId) &&
			_project.Workspaces.Any(workspace => workspace.Id == parsedBookId)
				? parsedBookId
				: (Guid?)null;
		// A null book list is passed when there is no preferred book; otherwise a one-element list
		// holds that id.
		return new ViewerPublishChoice(
			ResolveReaderPackageSections(
				BetaReading.ReaderPackageIncludeLibrary,
				BetaReading.ReaderPackageIncludeWorkspace),
			preferredBookId is { } bookId ? [bookId] : null);
	}

	// Internal seam for deterministic portable-artifact tests. The public
	// command still deliberately exposes no test-only parameters.
	internal Task PublishReaderPackageArtifactForTestAsync(
		string destinationPath,
		CancellationToken cancellationToken = default,
		bool includeReviewInstructions = true)
	{
		// Uses the same sheet-derived choice as the reader package export, so tests exercise that
		// path.
		var publishChoice = CreateSheetViewerPublishChoice();
		return PublishViewerArtifactAsync(
			destinationPath,
			publishChoice.IncludedSections,
			publishChoice.SelectedBookIds,
			includeReviewInstructions,
			cancellationToken);
	}

	/// <summary>
	/// Passes the arguments straight through so tests can pick sections, books and the review flag;
	/// the parameter order differs from PublishViewerArtifactAsync.
	/// </summary>
	internal Task PublishViewerArtifactForTestAsync(
		string destinationPath,
		IReadOnlyCollection<ViewerSectionKind> includedSections = null,
		CancellationToken cancellationToken = default,
		IReadOnlyCollection<Guid> selectedBookIds = null,
		bool includeReviewInstructions = false) =>
		PublishViewerArtifactAsync(
			destinationPath,
			includedSections,
			selectedBookIds,
			includeReviewInstructions,
			cancellationToken);
}
