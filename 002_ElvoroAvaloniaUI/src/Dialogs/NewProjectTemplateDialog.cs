/*
 * Describes how a new project can begin and lets a writer pick one of those starts from a modal
 * window. NewProjectSelection records the kind of start along with its template, import format or
 * sample id. NewProjectChoice pairs each selection with the display text and group header the
 * dialog lists, and builds its catalog once in a static initializer. NewProjectTemplateDialog
 * opens NewProjectTemplateWindow over a Window owner and hands back whatever selection that window
 * closes with, or null.
 */
using Avalonia.Controls;
using Elvoro.AppDomain.Project;
using Elvoro.VisualCore.Guidance;
using Elvoro.AvaloniaUI.Shell.Files;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>The kind of start a writer picked for a new project.</summary>
internal enum NewProjectSelectionKind
{
    Template,
    ManuscriptImport,
    ScrivenerImport,
    Sample,
}

/// <summary>
/// Template is left at its default for every kind except Template, and ImportFormat and SampleId
/// are null unless their kind sets them, so callers must check Kind before reading a payload.
/// </summary>
internal sealed record NewProjectSelection(
    NewProjectSelectionKind Kind,
    ProjectTemplate Template,
    ManuscriptImportFormat? ImportFormat = null,
    string? SampleId = null)
{
    internal static NewProjectSelection ForTemplate(ProjectTemplate template)
        => new(NewProjectSelectionKind.Template, template);

    internal static NewProjectSelection ForManuscriptImport(ManuscriptImportFormat importFormat)
    {
        // Scrivener is rejected here so that it can only appear under the ScrivenerImport kind,
        // which keeps IsManuscriptImport and IsScrivenerImport from both describing the same
        // format.
        if (importFormat == ManuscriptImportFormat.Scrivener)
        {
            throw new ArgumentOutOfRangeException(
                nameof(importFormat),
                importFormat,
                "Scrivener projects are chosen through the Scrivener import selection.");
        }

        return new NewProjectSelection(NewProjectSelectionKind.ManuscriptImport, default, importFormat);
    }

    /// <summary>
    /// Each read builds a new record, but record value equality makes those instances compare
    /// equal.
    /// </summary>
    internal static NewProjectSelection ScrivenerImport
        => new(NewProjectSelectionKind.ScrivenerImport, default, ManuscriptImportFormat.Scrivener);

    internal static NewProjectSelection ForSample(string sampleId)
    {
        // A null id throws ArgumentNullException, and an empty or whitespace id throws
        // ArgumentException, so every sample selection carries a usable id.
        ArgumentException.ThrowIfNullOrWhiteSpace(sampleId);
        return new NewProjectSelection(NewProjectSelectionKind.Sample, default, null, sampleId);
    }

    internal bool IsManuscriptImport => Kind == NewProjectSelectionKind.ManuscriptImport;
    internal bool IsScrivenerImport => Kind == NewProjectSelectionKind.ScrivenerImport;
    internal bool IsSample => Kind == NewProjectSelectionKind.Sample;
}

/// <summary>An entry in the New project dialog.</summary>
internal sealed partial record NewProjectChoice(
    string? GroupHeader,
    string Title,
    string Description,
    NewProjectSelection Selection)
{
    /// <summary>
    /// The whole catalog, built once when this type is first used.
    /// </summary>
    public static IReadOnlyList<NewProjectChoice> Catalog { get; } = BuildCatalog();

    /// <summary>
    /// In the catalog built below, this is true only for the Blank, Import Word and first sample
    /// entries, which open the Templates, Import and Samples groups.
    /// </summary>
    public bool HasGroupHeader => !string.IsNullOrEmpty(GroupHeader);

    /// <summary>The rules the dialog tells a writer about, presented one per line.</summary>
    public string ImportRuleLines => Selection.ImportFormat is { } format
        ? string.Join('\n', ManuscriptImportRules.RulesFor(format).Select(rule => "•  " + rule))
        : string.Empty;

    /// <summary>Whether the choice imports a manuscript or a Scrivener project rather than starting fresh.</summary>
    public bool IsImport => Selection.IsManuscriptImport || Selection.IsScrivenerImport;

    /// <summary>Says where an imported manuscript will land.</summary>
    public string ImportDestination => IsImport ? ManuscriptImportRules.Destination : string.Empty;

    private static IReadOnlyList<NewProjectChoice> BuildCatalog()
    {
        var choices = new List<NewProjectChoice>
        {
            new("Templates", "Blank", "One empty scene, nothing else", NewProjectSelection.ForTemplate(ProjectTemplate.Blank)),
            new(null, "Novel", "Beginning, middle, and ending beats", NewProjectSelection.ForTemplate(ProjectTemplate.Novel)),
            new(null, "Screenplay", "Three-act turning points", NewProjectSelection.ForTemplate(ProjectTemplate.Screenplay)),
            new(null, "RPG Adventure", "One starter branch", NewProjectSelection.ForTemplate(ProjectTemplate.Rpg)),
            new("Import", "Import Word (.docx)", "Read an existing Word manuscript into a new project",
                NewProjectSelection.ForManuscriptImport(ManuscriptImportFormat.Word)),
            new(null, "Import Markdown (.md)", "Read an existing Markdown manuscript into a new project",
                NewProjectSelection.ForManuscriptImport(ManuscriptImportFormat.Markdown)),
            new(null, "Import Scrivener (.scriv)", "Read an existing Scrivener project into a new project",
                NewProjectSelection.ScrivenerImport),
        };

        // Only the first sample carries the "Samples" header, so the group gets one heading, and
        // no heading at all when there are no samples.
        var first = true;
        foreach (var sample in SampleProjectCatalog.Samples)
        {
            choices.Add(new NewProjectChoice(
                first ? "Samples" : null,
                sample.DisplayName,
                sample.Description,
                NewProjectSelection.ForSample(sample.Id)));
            first = false;
        }

        return choices;
    }
}

internal interface INewProjectTemplateDialog
{
    /// <summary>
    /// A null result means no project was chosen.
    /// </summary>
    Task<NewProjectSelection?> ChooseAsync(TopLevel owner, CancellationToken cancellationToken = default);
}

internal sealed class NewProjectTemplateDialog : INewProjectTemplateDialog
{
    public async Task<NewProjectSelection?> ChooseAsync(TopLevel owner, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A TopLevel that is not a Window cannot own a modal dialog, so the caller gets the same
        // null as when no choice is made.
        if (owner is not Window window)
        {
            return null;
        }

        var selection = await new NewProjectTemplateWindow().ShowDialog<NewProjectSelection?>(window);
        // The token is not passed to the window, so cancelling while the dialog is open takes
        // effect only here, after it closes, and throws instead of returning the writer's pick.
        cancellationToken.ThrowIfCancellationRequested();
        return selection;
    }
}
