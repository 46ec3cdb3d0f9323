using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Core.CommandCore;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

/// <summary>
/// A metric key's properties while selected in a Library or Inspector section —
/// Name and Color as inline self-committing editors, with a desktop color wheel
/// behind the picker button. Commits the in-flight text box captured on Teardown
/// (so the editor never silently loses the last keystroke if the user clicks away
/// without blurring).
/// </summary>
public partial class MetricKeyEditorViewModel : DockedEditorViewModelBase, ICommittable
{
    private readonly MetricKey _key;

    private readonly LibraryViewModel _library;
    [ObservableProperty] private string _colorHex;

    [ObservableProperty] private bool _expectedComplete;
    [ObservableProperty] private string _maxText;
    [ObservableProperty] private string _minText;
    [ObservableProperty] private string _name;

    /// <inheritdoc />
    public MetricKeyEditorViewModel(LibraryViewModel library, MetricKey key)
    {
        _library = library;
        _key = key;
        _name = key.Name;
        _colorHex = key.ColorHex;
        // "G" gives the shortest round-trippable form, e.g. 0.5 shows as "0.5", so an untouched
        // box reparses to the same value.
        _minText = key.Min.ToString("G");
        _maxText = key.Max.ToString("G");
        _expectedComplete = key.ExpectedComplete;
    }

    /// <inheritdoc />
    public override Guid Id => _key.Id.Value;

    /// <inheritdoc />
    public void CommitAllEdits()
    {
        ApplyName();
        ApplyColor();
        // The range goes last and on its own; if either bound does not parse, name and color still
        // apply.
        ApplyRange();
    }

    /// <inheritdoc />
    protected override void Execute(Command command)
    {
        _library.Execute(command);
    }

    /// <inheritdoc />
    public override void RefreshFromDomain()
    {
        // The key may have been renamed, recoloured, or its range edited underneath the
        // OPEN editor; it must reflect the domain's answer, never a stale one.
        Name = _key.Name;
        ColorHex = _key.ColorHex;
        // Overwrites range text that has not been committed, so an edit still in its box is lost
        // on refresh.
        MinText = _key.Min.ToString("G");
        MaxText = _key.Max.ToString("G");
        ExpectedComplete = _key.ExpectedComplete;
    }

    // ===== Controls (apply on commit, not per keystroke) =====

    // The rename-on-commit rule for the inline Name box (XAML — tab blur / Enter).
    [RelayCommand]
    private void ApplyName()
    {
        Commit(Name, _key.Name, () =>
            new RenameMetricCommand(_library.Manager.MetricRegistry, _key, Name));
    }

    // The recolor-on-commit rule for the hex box (XAML) and for the picked swatch.
    [RelayCommand]
    private void ApplyColor()
    {
        if (string.Equals(ColorHex, _key.ColorHex, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _library.Execute(new RecolorMetricCommand(_library.Manager.MetricRegistry, _key, ColorHex));
    }

    /// <summary>
    /// Apply edits on commit (not per keystroke) — the range only once it actually
    /// changed, and only when both bounds parse as finite doubles.
    /// </summary>
    [RelayCommand]
    private void ApplyRange()
    {
        // Text that fails to parse, or NaN or an infinity, skips the whole range edit and leaves
        // the key as it is.
        if (!double.TryParse(MinText, out double min) || !double.IsFinite(min)) return;
        if (!double.TryParse(MaxText, out double max) || !double.IsFinite(max)) return;
        // Compared against double.Epsilon this acts almost as exact equality, so any real change
        // to min, max or ExpectedComplete issues one command.
        if (Math.Abs(min - _key.Min) < double.Epsilon
            && Math.Abs(max - _key.Max) < double.Epsilon
            && ExpectedComplete == _key.ExpectedComplete)
        {
            return;
        }
        // Min and max are sent as parsed; nothing here checks that min is below max.
        _library.Execute(new SetMetricRangeCommand(_library.Manager.MetricRegistry, _key, min, max, ExpectedComplete));
    }

    [RelayCommand]
    private Task PickColor()
    {
        return RunColorPickerAsync(ColorHex, hex =>
        {
            ColorHex = hex;
            // The picked swatch is applied right away and uses the same no-change check as the hex
            // box.
            ApplyColor();
        });
    }
}
