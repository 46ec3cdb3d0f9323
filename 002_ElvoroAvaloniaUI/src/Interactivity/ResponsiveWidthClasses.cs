/*
 * Tags a control with exactly one width-bucket style class that follows its width. Turning
 * IsEnabled on subscribes the control's own PropertyChanged and applies a bucket at once; every
 * later Bounds change recomputes it. Changing any of the three thresholds re-evaluates only while
 * the control is enabled. The control's Classes collection is the only state, and ApplyBucket is
 * the single place that writes it.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Responsive width classes, applied in code whenever a control's bounds change, so styles can select on a width bucket instead of on the width itself.
/// 
/// Attached on the root (<c>interactivity:ResponsiveWidthClasses.IsEnabled="True"</c>). One listener per enabled control, which only touches the class list when the bucket changes: a resize within a bucket sets nothing. The bucket boundaries are attached properties of their own, and changing one re-evaluates the bucket.
/// 
/// Only `w-*` classes are managed here.
/// </summary>
public static class ResponsiveWidthClasses
{
    private const string NarrowClass = "w-narrow";
    private const string MediumClass = "w-medium";
    private const string WideClass = "w-wide";
    private const string XWideClass = "w-xwide";

    /// <summary>
    /// Defaults to false; only the change to true subscribes the control to width tracking.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsEnabled", typeof(ResponsiveWidthClasses));

    public static readonly AttachedProperty<double> NarrowMaxProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("NarrowMax", typeof(ResponsiveWidthClasses), 440);

    public static readonly AttachedProperty<double> MediumMaxProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("MediumMax", typeof(ResponsiveWidthClasses), 768);

    /// <summary>
    /// An infinite default means any finite width stays below it, so w-xwide appears only once
    /// WideMax is lowered.
    /// </summary>
    public static readonly AttachedProperty<double> WideMaxProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("WideMax", typeof(ResponsiveWidthClasses), double.PositiveInfinity);

    /// <summary>
    /// Registers type-wide handlers, so every control that sets these attached properties is
    /// covered without subscribing per instance.
    /// </summary>
    static ResponsiveWidthClasses()
    {
        IsEnabledProperty.Changed.AddClassHandler<Control>(OnIsEnabledChanged);
        NarrowMaxProperty.Changed.AddClassHandler<Control>(static (control, _) => Reapply(control));
        MediumMaxProperty.Changed.AddClassHandler<Control>(static (control, _) => Reapply(control));
        WideMaxProperty.Changed.AddClassHandler<Control>(static (control, _) => Reapply(control));
    }

    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(Control control) => control.GetValue(IsEnabledProperty);

    public static void SetNarrowMax(Control control, double value) => control.SetValue(NarrowMaxProperty, value);

    public static double GetNarrowMax(Control control) => control.GetValue(NarrowMaxProperty);

    public static void SetMediumMax(Control control, double value) => control.SetValue(MediumMaxProperty, value);

    public static double GetMediumMax(Control control) => control.GetValue(MediumMaxProperty);

    public static void SetWideMax(Control control, double value) => control.SetValue(WideMaxProperty, value);

    public static double GetWideMax(Control control) => control.GetValue(WideMaxProperty);

    private static void OnIsEnabledChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Removing first keeps a repeated enable from subscribing twice. Disabling only
        // unsubscribes, so the last w-* class stays on the control.
        control.PropertyChanged -= OnBoundsChanged;
        if (e.NewValue is true)
        {
            control.PropertyChanged += OnBoundsChanged;
            // Applies at once, because no Bounds change may follow; before layout the width is 0,
            // which gives w-narrow.
            ApplyBucket(control, control.Bounds.Width);
        }
    }

    private static void Reapply(Control control)
    {
        if (GetIsEnabled(control))
        {
            ApplyBucket(control, control.Bounds.Width);
        }
    }

    private static void OnBoundsChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property, so anything other than Bounds is ignored.
        if (e.Property == Visual.BoundsProperty && sender is Control control)
        {
            ApplyBucket(control, control.Bounds.Width);
        }
    }

    private static void ApplyBucket(Control control, double width)
    {
        // Each threshold is an exclusive upper bound. With the defaults, width 500 gives w-medium,
        // and width 440 also gives w-medium rather than w-narrow.
        var bucket = width < GetNarrowMax(control)
            ? NarrowClass
            : width < GetMediumMax(control)
                ? MediumClass
                : width < GetWideMax(control)
                    ? WideClass
                    : XWideClass;
        // A resize that stays within the same bucket returns here without touching Classes.
        if (control.Classes.Contains(bucket))
        {
            return;
        }

        // All four are removed before adding, so exactly one w-* class remains even if others were
        // added elsewhere.
        control.Classes.Remove(NarrowClass);
        control.Classes.Remove(MediumClass);
        control.Classes.Remove(WideClass);
        control.Classes.Remove(XWideClass);
        control.Classes.Add(bucket);
    }
}
