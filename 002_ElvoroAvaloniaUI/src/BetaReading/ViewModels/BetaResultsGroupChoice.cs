/*
 * A checkable group entry for the results picker. Its label shows the group's label and response
 * text together. Toggling IsChecked reports the group id and the new state to the owner's
 * callback.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

using Elvoro.AvaloniaUI.Shared.Picker;

public sealed class BetaResultsGroupChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action<Guid, bool> _onCheckedChanged;
    private bool _isChecked;

    public BetaResultsGroupChoice(
        Guid groupId,
        string label,
        string responseText,
        bool isEnabled,
        bool isChecked,
        Action<Guid, bool> onCheckedChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentException.ThrowIfNullOrWhiteSpace(responseText);
        ArgumentNullException.ThrowIfNull(onCheckedChanged);
        GroupId = groupId;
        Label = label;
        ResponseText = responseText;
        IsEnabled = isEnabled;
        // Setting the field directly means construction never calls the callback.
        _isChecked = isChecked;
        _onCheckedChanged = onCheckedChanged;
    }

    public Guid GroupId { get; }

    public string Label { get; }

    public string ResponseText { get; }

    /// <summary>
    /// A label "Group A" with response "Yes" displays as "Group A · Yes".
    /// </summary>
    public string Name => $"{Label} · {ResponseText}";

    public string TypeName => "Groups";

    public string Display => Name;

    public string IconGlyph => "users-three";

    public string GroupIcon => "users-three";

    public bool IsEnabled { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // The callback runs only when the checked state really changes.
            if (!SetProperty(ref _isChecked, value))
            {
                return;
            }

            _onCheckedChanged(GroupId, value);
        }
    }
}
