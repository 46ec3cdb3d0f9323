namespace Elvoro.AvaloniaUI.Shared.Picker;

using System;
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;

public partial class EntityPickerControl : UserControl
{
    /// <summary>Open handler for the picker flyout: raises PickerOpened,
    /// marks the button open, attaches capture-phase containment for the
    /// search box once, seeds the filter from the current selection and
    /// focuses the search box.</summary>
    void AttachPickerOpened(FlyoutBase flyout, Control content)
    {
        flyout.Opened += (_, _) =>
        {
            PickerOpened?.Invoke(this, EventArgs.Empty);
            _isFlyoutOpen = true;
            PickerButton.Classes.Add(OpenClass);
            // The search box must be resolved before the focus step below, which is skipped when
            // it is not found.
            ResolveSearchBox(content);
            // The Opened handler runs on every open, so this flag keeps containment attached only
            // once per content; attaching again would stack duplicate capture-phase handlers.
            if (!_containmentAttached)
            {
                PeekInputContainment.Attach(content);
                _containmentAttached = true;
            }
            // The filter is re-seeded from the current selection on each open, replacing whatever
            // was typed last time, and the highlight is reset to match the new filter.
            SearchText = SeedFilterValue();
            ResetHighlight();
            if (_focusSearchOnOpen
                && _searchBox is { } box)
            {
                // Deferred at Input priority so focus and caret are applied after the flyout
                // content is in the visual tree; focusing synchronously inside Opened can be
                // ignored because the popup is not yet shown.
                Dispatcher.UIThread.Post(() =>
                {
                    box.Focus();
                    // Caret goes to the end of the seeded filter text, so typing appends to it; a
                    // null Text puts it at 0.
                    box.CaretIndex = box.Text?.Length ?? 0;
                    ApplyHighlightVisual();
                    ApplySelectedVisual();
                }, DispatcherPriority.Input);
            }
        };
    }
}
