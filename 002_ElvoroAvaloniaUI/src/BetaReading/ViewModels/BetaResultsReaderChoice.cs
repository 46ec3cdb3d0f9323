/*
 * A checkable reader entry for the results picker. It shows the reader's name with optional scene
 * coverage. Toggling IsChecked reports the reader name and the new state to the owner's callback.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

using Elvoro.AvaloniaUI.Shared.Picker;

public sealed class BetaResultsReaderChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action<string, bool> _onCheckedChanged;
    private bool _isChecked;

    public BetaResultsReaderChoice(
        string readerName,
        BetaReaderCoverageVm? coverage,
        bool isChecked,
        bool isInScope,
        Action<string, bool> onCheckedChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(readerName);
        ArgumentNullException.ThrowIfNull(onCheckedChanged);
        ReaderName = readerName;
        Coverage = coverage;
        // A reader outside the current scope is listed but disabled.
        IsEnabled = isInScope;
        _isChecked = isChecked;
        _onCheckedChanged = onCheckedChanged;
    }

    public string ReaderName { get; }

    public BetaReaderCoverageVm? Coverage { get; }

    /// <summary>
    /// Without coverage only the name shows. With coverage it is appended, for example "Ana · "
    /// followed by the coverage's ScenesText.
    /// </summary>
    public string Name => Coverage is null
        ? ReaderName
        : $"{ReaderName} · {Coverage.ScenesText}";

    public string TypeName => "Readers";

    public string Display => Name;

    public string IconGlyph => "user";

    public string GroupIcon => "users-three";

    public bool IsEnabled { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (!SetProperty(ref _isChecked, value))
            {
                return;
            }

            // Readers are reported by name, so the owner keys checked state on the name rather
            // than an id.
            _onCheckedChanged(ReaderName, value);
        }
    }
}
