using Xunit;

namespace Elvoro.AvaloniaUI.Tests;

/// <summary>
/// A fact that is skipped on the operating systems it names, for tests whose subject behaves
/// differently there (file locking, for one).
/// </summary>
public sealed class OSFactAttribute : FactAttribute
{
    private bool _skipsWindows;

    public bool SkipsWindows
    {
        get => _skipsWindows;
        set
        {
            _skipsWindows = value;
            Skip = value && OperatingSystem.IsWindows() ? "Not run on Windows." : null;
        }
    }
}
