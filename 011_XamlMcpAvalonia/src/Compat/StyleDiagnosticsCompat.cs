/*
 * Builds, by reflection against Avalonia's value-store diagnostics, a delegate that lists the
 * style frames applied to an object, with each frame's setters. All method and property lookups
 * run once, inside the factory passed to Probe. The returned lambda reuses those handles on every
 * call and converts each frame into a StyleFrameInfo record.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Styling;
using Avalonia.Diagnostics;

namespace XamlMcp.Avalonia.Compat;

internal static class StyleDiagnosticsCompat
{
    /// <summary>
    /// The two explicit lookups throw MissingMemberException when a member is absent, so a failed
    /// binding shows up while the factory runs rather than on a later call.
    /// </summary>
    public static CompatMember<Func<AvaloniaObject, IReadOnlyList<StyleFrameInfo>>> ResolveGetAppliedStyleFrames()
        => CompatMember<Func<AvaloniaObject, IReadOnlyList<StyleFrameInfo>>>.Probe(
            "appliedStyleFrames",
            () =>
            {
                // Looks for the overload taking exactly one AvaloniaObject parameter; other
                // overloads are not matched.
                var getDiagnostic = typeof(global::Avalonia.Diagnostics.AvaloniaObjectExtensions).GetMethod(
                    "GetValueStoreDiagnostic", new[] { typeof(AvaloniaObject) })
                    ?? throw new MissingMemberException("AvaloniaObjectExtensions.GetValueStoreDiagnostic not found.");

                // AppliedFrames is looked up on the declared return type of
                // GetValueStoreDiagnostic, not on the runtime type of the returned object.
                var appliedFrames = getDiagnostic.ReturnType.GetProperty("AppliedFrames")
                    ?? throw new MissingMemberException(getDiagnostic.ReturnType.Name + ".AppliedFrames not found.");

                // Frame members are read through the IValueFrameDiagnostic interface, so they
                // resolve the same way whatever concrete class each frame is.
                var frameInterface = typeof(IValueFrameDiagnostic);
                var frameSource = CompatReflection.RequireProperty(frameInterface, "Source");
                var frameType = CompatReflection.RequireProperty(frameInterface, "Type");
                var frameIsActive = CompatReflection.RequireProperty(frameInterface, "IsActive");
                var framePriority = CompatReflection.RequireProperty(frameInterface, "Priority");
                var frameValues = CompatReflection.RequireProperty(frameInterface, "Values");

                var entryType = typeof(ValueEntryDiagnostic);
                var entryProperty = CompatReflection.RequireProperty(entryType, "Property");
                var entryValue = CompatReflection.RequireProperty(entryType, "Value");

                return avaloniaObject =>
                {
                    // The extension method is static, so it is invoked with a null target and the
                    // object as its only argument.
                    var diagnostic = getDiagnostic.Invoke(null, new object[] { avaloniaObject })
                                     ?? throw new InvalidOperationException("GetValueStoreDiagnostic returned null.");
                    var frames = new List<StyleFrameInfo>();
                    foreach (var frame in (System.Collections.IEnumerable)appliedFrames.GetValue(diagnostic)!)
                    {
                        var setters = new List<StyleSetterInfo>();
                        foreach (var entry in (System.Collections.IEnumerable)frameValues.GetValue(frame)!)
                        {
                            var property = (AvaloniaProperty?)entryProperty.GetValue(entry);
                            setters.Add(new StyleSetterInfo(property?.Name ?? "?", SafeValueText(entryValue.GetValue(entry))));
                        }

                        // Frame type and priority become their ToString text, or "Unknown" when
                        // null; IsActive is unboxed directly to bool.
                        frames.Add(new StyleFrameInfo(
                            frameType.GetValue(frame)?.ToString() ?? "Unknown",
                            SelectorTextFor(frameSource.GetValue(frame)),
                            (bool)frameIsActive.GetValue(frame)!,
                            framePriority.GetValue(frame)?.ToString() ?? "Unknown",
                            setters));
                    }

                    return (IReadOnlyList<StyleFrameInfo>)frames;
                };
            });

    /// <summary>
    /// A Style gives its selector text; a ControlTheme targeting Button gives "Theme Button"; any
    /// other source gives null.
    /// </summary>
    private static string? SelectorTextFor(object? source) => source switch
    {
        Style style => style.Selector?.ToString(),
        ControlTheme theme => "Theme " + theme.TargetType?.Name,
        _ => null
    };

    /// <summary>
    /// A ToString that throws, for example with InvalidOperationException, yields
    /// "&lt;InvalidOperationException in ToString()&gt;", so one bad value does not fail the whole
    /// frame listing.
    /// </summary>
    private static string? SafeValueText(object? value)
    {
        if (value is null)
        {
            return null;
        }

        try
        {
            return value.ToString();
        }
        catch (Exception exception)
        {
            return "<" + exception.GetType().Name + " in ToString()>";
        }
    }
}
