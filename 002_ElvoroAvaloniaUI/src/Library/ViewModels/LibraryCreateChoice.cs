using System.Windows.Input;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// A creation choice in the library: its label, the command to run and an
/// optional parameter for that command.
/// </summary>
public sealed record LibraryCreateChoice(string Label, ICommand Command, object? Parameter = null);
