/*
 * Exposes drag-to-reorder as attached properties on Avalonia controls. Setting Enabled to true on
 * an ItemsControl creates a TreeReorderController and stores it in a private attached property.
 * Setting Enabled to false disposes that controller and clears the property. The remaining
 * properties carry configuration read per control, such as orientation, grip class, half-row
 * placement, wrapping, the IReorderTarget handler and a fallback target supplier. DragSource
 * connects an external control to the controller that already exists. CancelActiveDrag and
 * ResolveDropForTest reach the same controller and yield false or null when none is attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Shared.Reordering;

public static class TreeReorder
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enabled", typeof(TreeReorder));

    public static readonly AttachedProperty<string?> GripClassProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("GripClass", typeof(TreeReorder));

    public static readonly AttachedProperty<Orientation> OrientationProperty =
        AvaloniaProperty.RegisterAttached<Control, Orientation>("Orientation", typeof(TreeReorder), Orientation.Vertical);

    public static readonly AttachedProperty<bool> UseHalfRowPlacementProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("UseHalfRowPlacement", typeof(TreeReorder));

    public static readonly AttachedProperty<bool> IsWrappingProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsWrapping", typeof(TreeReorder));

    public static readonly AttachedProperty<IReorderTarget?> HandlerProperty =
        AvaloniaProperty.RegisterAttached<Control, IReorderTarget?>("Handler", typeof(TreeReorder));

    public static readonly AttachedProperty<Control?> DragSourceProperty =
        AvaloniaProperty.RegisterAttached<Control, Control?>("DragSource", typeof(TreeReorder));

    public static readonly AttachedProperty<Func<Guid>?> FallbackTargetProperty =
        AvaloniaProperty.RegisterAttached<Control, Func<Guid>?>("FallbackTarget", typeof(TreeReorder));

    /// <summary>
    /// The property is private, so within this class a controller is created or removed only by the
    /// Enabled change handler.
    /// </summary>
    private static readonly AttachedProperty<TreeReorderController?> ControllerProperty =
        AvaloniaProperty.RegisterAttached<Control, TreeReorderController?>("Controller", typeof(TreeReorder));

    static TreeReorder()
    {
        // The handler is registered for ItemsControl only, so setting Enabled on any other control
        // type creates no controller. The null check keeps an existing controller from being
        // replaced by a second one.
        EnabledProperty.Changed.AddClassHandler<ItemsControl>((control, args) =>
        {
            if (args.GetNewValue<bool>())
            {
                if (control.GetValue(ControllerProperty) is null)
                    control.SetValue(ControllerProperty, new TreeReorderController(control));
            }
            else
            {
                control.GetValue(ControllerProperty)?.Dispose();
                control.SetValue(ControllerProperty, null);
            }
        });

        // When no controller exists yet, this handler does nothing with the new source.
        DragSourceProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            var controller = control.GetValue(ControllerProperty);
            if (controller is null)
                return;

            // The old source is detached before the new one is attached, so replacing a source
            // never leaves both connected through this handler.
            if (args.OldValue is Control oldSource)
                controller.DetachExternalSource(oldSource);
            if (args.NewValue is Control newSource)
                controller.AttachExternalSource(newSource);
        });
    }

    /// <summary>
    /// These Get/Set pairs are the static accessors that XAML uses to read and write the attached
    /// properties by name.
    /// </summary>
    public static void SetEnabled(Control c, bool v) => c.SetValue(EnabledProperty, v);
    public static bool GetEnabled(Control c) => c.GetValue(EnabledProperty);
    public static void SetGripClass(Control c, string? v) => c.SetValue(GripClassProperty, v);
    public static string? GetGripClass(Control c) => c.GetValue(GripClassProperty);
    public static void SetOrientation(Control c, Orientation v) => c.SetValue(OrientationProperty, v);
    public static Orientation GetOrientation(Control c) => c.GetValue(OrientationProperty);
    public static void SetUseHalfRowPlacement(Control c, bool v) => c.SetValue(UseHalfRowPlacementProperty, v);
    public static bool GetUseHalfRowPlacement(Control c) => c.GetValue(UseHalfRowPlacementProperty);
    public static void SetIsWrapping(Control c, bool v) => c.SetValue(IsWrappingProperty, v);
    public static bool GetIsWrapping(Control c) => c.GetValue(IsWrappingProperty);
    public static void SetHandler(Control c, IReorderTarget? v) => c.SetValue(HandlerProperty, v);
    public static IReorderTarget? GetHandler(Control c) => c.GetValue(HandlerProperty);
    public static void SetDragSource(Control c, Control? v) => c.SetValue(DragSourceProperty, v);
    public static Control? GetDragSource(Control c) => c.GetValue(DragSourceProperty);
    public static void SetFallbackTarget(Control c, Func<Guid>? v) => c.SetValue(FallbackTargetProperty, v);
    public static Func<Guid>? GetFallbackTarget(Control c) => c.GetValue(FallbackTargetProperty);

    /// <summary>
    /// Cancels an active drag from a non-pointer command path. Returns
    /// <see langword="false"/> when tree reorder is not attached or nothing was cancelled.
    /// </summary>
    public static bool CancelActiveDrag(Control control)
        => control.GetValue(ControllerProperty)?.CancelActiveDrag() is true;

    /// <summary>Resolves a drag point to its would-be commit target.</summary>
    internal static (Guid Destination, ReorderPlacement Placement)? ResolveDropForTest(
        Control control,
        IReadOnlyList<Guid> draggedIds,
        int draggedRowIndex,
        Point point)
        => control.GetValue(ControllerProperty)?.ResolveDropForTest(draggedIds, draggedRowIndex, point);
}
