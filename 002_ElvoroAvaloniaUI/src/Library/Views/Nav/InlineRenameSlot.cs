/*
 * A decorator that holds a TextBox only while IsEditing is true and turns key presses and focus
 * loss into bubbling rename events. Each change of IsEditing either builds a fresh box or clears
 * the child. The box's text is bound two-way to EditingName on the data context it inherits from
 * the slot. Enter and losing focus raise RenameCommitted, and Escape raises RenameCanceled. Both
 * events carry the slot's DataContext as Item, and CommitPendingRename lets other code in the
 * assembly commit an edit that is still open.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Layout;

namespace Elvoro.AvaloniaUI.Library.Views.Nav
{
    /// <summary>
    /// Shared by both rename events; Item is the DataContext of the slot that raised the event.
    /// </summary>
    public sealed class InlineRenameEventArgs : RoutedEventArgs
    {
        public InlineRenameEventArgs(RoutedEvent routedEvent, object item) : base(routedEvent)
        {
            Item = item;
        }

        public object Item { get; }
    }

    public sealed class InlineRenameSlot : Decorator
    {
        public static readonly StyledProperty<bool> IsEditingProperty =
            AvaloniaProperty.Register<InlineRenameSlot, bool>(nameof(IsEditing));

        /// <summary>
        /// Read only when a box is built, so changing it during an edit leaves the current box's
        /// Name as it was.
        /// </summary>
        public static readonly StyledProperty<string> BoxNameProperty =
            AvaloniaProperty.Register<InlineRenameSlot, string>(nameof(BoxName), "RenameBox");

        public static readonly RoutedEvent<InlineRenameEventArgs> RenameCommittedEvent =
            RoutedEvent.Register<InlineRenameSlot, InlineRenameEventArgs>(
                nameof(RenameCommitted),
                RoutingStrategies.Bubble);

        public static readonly RoutedEvent<InlineRenameEventArgs> RenameCanceledEvent =
            RoutedEvent.Register<InlineRenameSlot, InlineRenameEventArgs>(
                nameof(RenameCanceled),
                RoutingStrategies.Bubble);

        static InlineRenameSlot()
        {
            // Switching to true builds a new TextBox, and switching to false drops the box along
            // with its text binding and handlers.
            IsEditingProperty.Changed.AddClassHandler<InlineRenameSlot>(
                (slot, _) => slot.UpdateChild());
        }

        public bool IsEditing
        {
            get => GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        }

        public string BoxName
        {
            get => GetValue(BoxNameProperty);
            set => SetValue(BoxNameProperty, value);
        }

        public event EventHandler<InlineRenameEventArgs>? RenameCommitted
        {
            add => AddHandler(RenameCommittedEvent, value);
            remove => RemoveHandler(RenameCommittedEvent, value);
        }

        public event EventHandler<InlineRenameEventArgs>? RenameCanceled
        {
            add => AddHandler(RenameCanceledEvent, value);
            remove => RemoveHandler(RenameCanceledEvent, value);
        }

        private void UpdateChild()
        {
            if (!IsEditing)
            {
                Child = null;
                return;
            }

            // Font size and weight are copied from the slot's inherited text properties at build
            // time and do not follow later changes.
            var box = new TextBox
            {
                Name = BoxName,
                Padding = new Thickness(2, 0),
                MinHeight = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = TextElement.GetFontSize(this),
                FontWeight = TextElement.GetFontWeight(this)
            };
            box.Bind(TemplatedControl.BackgroundProperty,
                new DynamicResourceExtension("ControlFillColorInputActiveBrush"));
            box.Bind(TemplatedControl.ForegroundProperty,
                new DynamicResourceExtension("TextFillColorPrimaryBrush"));
            // EditingName is resolved against the DataContext the box inherits from this slot.
            box.Bind(TextBox.TextProperty, new Binding("EditingName") { Mode = BindingMode.TwoWay });
            // handledEventsToo lets Enter and Escape reach the handler even if the key event was
            // already marked handled.
            box.AddHandler(KeyDownEvent, OnBoxKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
            box.LostFocus += OnBoxLostFocus;

            Child = box;
        }

        private void OnBoxKeyDown(object? sender, KeyEventArgs e)
        {
            // Keys are ignored once editing has been switched off.
            if (!IsEditing) return;

            if (e.Key == Key.Enter)
            {
                RaiseRename(RenameCommittedEvent);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                RaiseRename(RenameCanceledEvent);
                e.Handled = true;
            }
        }

        private void OnBoxLostFocus(object? sender, RoutedEventArgs e)
        {
            // Click-away behaves like pressing Enter (commit).
            if (IsEditing)
            {
                RaiseRename(RenameCommittedEvent);
            }
        }

        private void RaiseRename(RoutedEvent<InlineRenameEventArgs> renameEvent)
        {
            // If DataContext is null, the event is still raised, and its Item is null.
            RaiseEvent(new InlineRenameEventArgs(renameEvent, DataContext!));
        }

        // Commits an in-flight edit rather than discarding it;
        // Cancel stays reserved for the explicit Escape path.
        internal void CommitPendingRename()
        {
            if (IsEditing)
            {
                RaiseRename(RenameCommittedEvent);
            }
        }
    }
}
