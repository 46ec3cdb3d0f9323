using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shared.Controls;

/// <summary>
/// A <see cref="NumericUpDown"/> for a value that may be left empty: clearing the text sets
/// <see cref="NumericUpDown.Value"/> to null (instead of restoring the last number), so an
/// optional magnitude can be removed again. It keeps the NumericUpDown look.
/// </summary>
public class OptionalNumericUpDown : NumericUpDown
{
    public OptionalNumericUpDown()
    {
        // Runs after NumericUpDown's own commit on focus loss, so an emptied box ends at null.
        LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
        };
    }

    protected override System.Type StyleKeyOverride => typeof(NumericUpDown);
}
