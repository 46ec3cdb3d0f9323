using System;
using System.Threading.Tasks;
using Avalonia.Media;
using Elvoro.Core.CommandCore;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>
/// The base of the editors: turns local UI edits into domain commands through
/// a single command path, <see cref="Execute"/>.
/// </summary>
public abstract class EditorViewModelBase : Elvoro.AvaloniaUI.Shell.ViewModelBase
{
    /// <summary>
    /// The editor's single command path - one edit, one domain command.
    /// </summary>
    protected abstract void Execute(Command command);

    /// <summary>
    /// The one local-vs-domain gate. A string that still matches the domain
    /// mints no command, so a programmatic resync never feeds a mutation or
    /// history entry back in. A mismatch builds and executes the command.
    /// </summary>
    protected void Commit(string local, string domain, Func<Command> factory)
    {
        // Ordinal, so a case-only or culture-equivalent difference still counts as an edit and
        // commits.
        if (string.Equals(local, domain, StringComparison.Ordinal))
        {
            return;
        }
        // The factory runs only on a mismatch, so no command object is built for a no-op resync.
        Execute(factory());
    }

    /// <summary>
    /// The shell-supplied colour picker, so the ViewModel layer never names a
    /// View type.
    /// </summary>
    internal Func<Color, Task<Color?>>? ColorPicker { get; set; }

    /// <summary>
    /// Parses the current hex (falling back to grey), asks the picker, and
    /// hands the chosen colour back as a lowercase #rrggbb string, or null
    /// when nothing was chosen. Alpha is dropped - hex is an RGB record here.
    /// </summary>
    internal static async Task<string?> PickColorAsync(Func<Color, Task<Color?>>? picker, string currentHex)
    {
        // An unparseable or empty hex starts the picker at mid grey rather than failing.
        var current = Avalonia.Media.Color.TryParse(currentHex, out var parsed)
            ? parsed
            : Avalonia.Media.Color.Parse("#808080");
        // Callers must supply a picker; RunColorPickerAsync checks for null before calling.
        var picked = await picker!(current);
        if (picked is not { } color)
        {
            return null;
        }
        // Two lowercase hex digits per channel, e.g. R=255 G=10 B=0 gives "#ff0a00"; alpha is not
        // written.
        return $"#{color.R:x2}{color.G:x2}{color.B:x2}";
    }

    /// <summary>
    /// The picker path every content panel shares: gate on the wired picker,
    /// pick, and route a chosen hex to the panel's applyPicked builder.
    /// </summary>
    protected async Task RunColorPickerAsync(string currentHex, Action<string> applyPicked)
    {
        // No picker wired means the request is silently dropped and applyPicked is never called.
        if (ColorPicker is null)
        {
            return;
        }
        var hex = await PickColorAsync(ColorPicker, currentHex);
        // A cancelled pick leaves the panel unchanged.
        if (hex is null)
        {
            return;
        }
        applyPicked(hex);
    }
}
