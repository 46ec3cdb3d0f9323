using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Elvoro.AvaloniaUI.Settings
{
    /// <summary>
    /// Row in the Keyboard settings page showing one command's binding.
    ///
    /// Click the field, then press the key combination. While recording,
    /// modifier keys alone are ignored so that holding a modifier does not
    /// commit it as the binding. Escape or losing focus cancels; the
    /// combination replaces whatever was there.
    /// </summary>
    public partial class KeyGestureRow : UserControl
    {
        public static readonly StyledProperty<string> HeadingProperty =
            AvaloniaProperty.Register<KeyGestureRow, string>(nameof(Heading));

        public static readonly StyledProperty<string> GestureProperty =
            AvaloniaProperty.Register<KeyGestureRow, string>(
                nameof(Gesture), defaultValue: string.Empty,
                defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<bool> HasConflictProperty =
            AvaloniaProperty.Register<KeyGestureRow, bool>(nameof(HasConflict));

        public string Heading
        {
            get => GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        public string Gesture
        {
            get => GetValue(GestureProperty);
            set => SetValue(GestureProperty, value);
        }

        public bool HasConflict
        {
            get => GetValue(HasConflictProperty);
            set => SetValue(HasConflictProperty, value);
        }

        private bool _recording;

        public KeyGestureRow()
        {
            InitializeComponent();
            // Recording focuses the row so OnKeyDown receives the next key press.
            Focusable = true;
            LostFocus += OnFocusLost;
            UpdateDisplay();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // While recording, the hint text must stay visible, so gesture changes skip the
            // refresh here; EndRecording refreshes the display itself afterwards.
            if (change.Property == GestureProperty && !_recording)
            {
                UpdateDisplay();
            }
        }

        private void OnFieldPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginRecording();
            e.Handled = true;
        }

        private void BeginRecording()
        {
            _recording = true;
            Field.Classes.Add("recording");
            Display.Text = "Press a shortcut…  (Esc to cancel)";
            Display.Classes.Add("gesture-hint");
            // The control takes focus so OnKeyDown receives the next key press.
            Focus();
        }

        private void EndRecording()
        {
            _recording = false;
            Field.Classes.Remove("recording");
            UpdateDisplay();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Outside recording, keys get the base control's normal handling.
            if (!_recording)
            {
                base.OnKeyDown(e);
                return;
            }

            // Escape always cancels, so Escape itself can never be recorded as a shortcut.
            if (e.Key == Key.Escape)
            {
                EndRecording();
                e.Handled = true;
                return;
            }

            if (IsModifierKey(e.Key))
            {
                // Wait for the actual key. Holding Ctrl should not be
                // committed as a binding.
                e.Handled = true;
                return;
            }

            // This runs while _recording is still true, so the change handler does not redraw;
            // EndRecording must come after it to show the new value.
            Gesture = new KeyGesture(e.Key, e.KeyModifiers).ToString();
            EndRecording();
            e.Handled = true;
        }

        // The XAML TextBlocks may be null briefly around initialisation
        // because Gesture may be set by a binding before InitializeComponent
        // has wired the named controls.
        private void UpdateDisplay()
        {
            if (Display == null)
            {
                return;
            }

            // Clear the hint style first so a real gesture is not shown dimmed and italic; it is
            // re-added only when the gesture is empty or whitespace.
            Display.Classes.Remove("gesture-hint");
            if (string.IsNullOrWhiteSpace(Gesture))
            {
                Display.Text = "Click to set a shortcut";
                Display.Classes.Add("gesture-hint");
            }
            else
            {
                Display.Text = Gesture;
            }
        }

        private static bool IsModifierKey(Key key) =>
            key == Key.LeftCtrl    || key == Key.RightCtrl    ||
            key == Key.LeftShift   || key == Key.RightShift   ||
            key == Key.LeftAlt     || key == Key.RightAlt     ||
            key == Key.LWin        || key == Key.RWin         ||
            key == Key.System;

        private void OnFocusLost(object? sender, FocusChangedEventArgs e)
        {
            if (_recording)
            {
                EndRecording();
            }
        }
    }
}
