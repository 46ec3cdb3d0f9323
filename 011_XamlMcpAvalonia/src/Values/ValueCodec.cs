/*
 * Turns arbitrary property values into ValueDto records, and turns wire ValueDto text back into
 * CLR values for property writes. Encode picks one encoder by the runtime type, and every result
 * goes through ProtocolValueRules.Bounded with MaxTextLength as the ceiling. ConvertForSet first
 * rejects kinds that cannot be written and settles null and Nullable<T> targets. It then hands the
 * text to ConvertText and wraps any parse exception as an InvalidParams InspectorRpcException.
 * Each exception raised while a collection is enumerated or counted is caught inside
 * EncodeCollection and becomes part of the summary.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// Typed value encoding and decoding. <see cref="Encode"/> is total, so every value
/// arrives as <see cref="ValueDto"/>. Primitives and the value-like Avalonia types carry
/// <c>text</c>. Complex objects carry text and summary. Bindings, templates, control
/// references and collections carry <c>summary</c> only.
/// </summary>
public static class ValueCodec
{
    /// <summary>Byte ceiling for a single text value, either direction.</summary>
    public const int MaxTextLength = 256;

    /// <summary>Character ceiling for one sampled collection item.</summary>
    private const int CollectionSampleLength = 32;

    /// <summary>Items sampled from a collection for its summary.</summary>
    private const int CollectionSampleCount = 3;

    /// <summary>
    /// Arms are tried in order and the first match wins. The string arm sits before the IEnumerable
    /// arm, so a string encodes as String rather than as a collection of chars. The binding and
    /// template checks also come before the Control and IEnumerable arms.
    /// </summary>
    public static ValueDto Encode(object? value) => value switch
    {
        null => new ValueDto(ValueKind.Null),
        bool flag => ProtocolValueRules.Bounded(ValueKind.Boolean, ProtocolValueRules.SafeText(flag), nameof(Boolean), summary: null, truncated: false, MaxTextLength),
        _ when ProtocolValueRules.IsNumericPrimitive(value.GetType()) => EncodeNumber(value),
        string text => ProtocolValueRules.Bounded(ValueKind.String, text, nameof(String), summary: null, truncated: false, MaxTextLength),
        Enum enumeration => ProtocolValueRules.Bounded(ValueKind.Enum, ProtocolValueRules.SafeText(enumeration), enumeration.GetType().Name, summary: null, truncated: false, MaxTextLength),
        Color color => ProtocolValueRules.Bounded(ValueKind.Color, ProtocolValueRules.SafeText(color), nameof(Color), summary: null, truncated: false, MaxTextLength),
        IBrush brush => EncodeBrush(brush),
        Thickness thickness => ProtocolValueRules.Bounded(ValueKind.Thickness, ProtocolValueRules.SafeText(thickness), nameof(Thickness), summary: null, truncated: false, MaxTextLength),
        Rect rect => ProtocolValueRules.Bounded(ValueKind.Rect, ProtocolValueRules.SafeText(rect), nameof(Rect), summary: null, truncated: false, MaxTextLength),
        Point point => ProtocolValueRules.Bounded(ValueKind.Point, ProtocolValueRules.SafeText(point), nameof(Point), summary: null, truncated: false, MaxTextLength),
        _ when IsBindingBase(value) => EncodeBinding(value),
        _ when value is ITemplate or IDataTemplate => EncodeTemplate(value),
        Control control => EncodeControlRef(control),
        System.Collections.IEnumerable enumerable => EncodeCollection(enumerable),
        _ => EncodeComplex(value),
    };

    /// <summary>
    /// Converts wire text to the CLR type a mutation target expects. For a nullable
    /// <paramref name="targetType"/>, empty text gives null. Otherwise the text converts
    /// to the underlying type.
    /// </summary>
    /// <exception cref="InspectorRpcException">The kind has no mutation codec or the text does not convert.</exception>
    public static object? ConvertForSet(ValueDto value, Type targetType)
    {
        // These kinds carry no text form that could be converted back, so they are rejected before
        // any other check.
        if (value.Kind is ValueKind.Complex or ValueKind.Binding or ValueKind.Template or ValueKind.ControlRef)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams, $"kind '{value.Kind}' has no mutation codec");
        }

        // This throw is outside the try below, so it reaches the caller as
        // InvalidOperationException rather than being turned into an InvalidParams error.
        if (value.Kind == ValueKind.Unset)
        {
            throw new InvalidOperationException("ConvertForSet does not handle Unset - the caller must ClearValue before conversion.");
        }

        if (value.Kind == ValueKind.Null)
        {
            // For example, Null into int throws, while Null into int? or string returns null.
            if (targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null)
            {
                throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "cannot assign null to non-nullable " + targetType.Name);
            }

            return null;
        }

        var nullableUnderlying = Nullable.GetUnderlyingType(targetType);
        // For example, int? with empty text returns null. With "5", targetType becomes int and
        // conversion continues as for a plain int.
        if (nullableUnderlying != null)
        {
            if (string.IsNullOrEmpty(value.Text))
            {
                return null;
            }

            targetType = nullableUnderlying;
        }

        var text = value.Text ?? string.Empty;
        // Empty text is accepted only for string targets, where it yields "". A Brush value
        // encoded without text (any non-solid brush) is therefore rejected here for every
        // non-string target.
        if (text.Length == 0 && targetType != typeof(string))
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams, $"no text form to convert for kind '{value.Kind}'");
        }

        // The filter lets an InspectorRpcException pass through unchanged. Any other exception,
        // such as a FormatException or OverflowException from parsing, is rewrapped with the
        // offending text and the target type name.
        try
        {
            return ConvertText(text, targetType);
        }
        catch (Exception error) when (error is not InspectorRpcException)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams, $"cannot convert '{text}' to {targetType.Name}: {error.Message}");
        }
    }

    private static object? ConvertText(string text, Type targetType)
    {
        if (targetType == typeof(string))
        {
            return text;
        }

        if (targetType.IsEnum)
        {
            // Enum.Parse also accepts the underlying numeric value and comma-separated names for
            // flags enums.
            return Enum.Parse(targetType, text, ignoreCase: true);
        }

        if (ProtocolValueRules.IsNumericPrimitive(targetType))
        {
            // Invariant culture makes the parse independent of the host's UI culture.
            return Convert.ChangeType(text, targetType, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(bool))
        {
            return bool.Parse(text);
        }

        if (targetType == typeof(Color))
        {
            return Color.Parse(text);
        }

        if (targetType == typeof(Thickness))
        {
            return Thickness.Parse(text);
        }

        if (targetType == typeof(Point))
        {
            return Point.Parse(text);
        }

        if (targetType == typeof(CornerRadius))
        {
            return CornerRadius.Parse(text);
        }

        if (targetType == typeof(Rect))
        {
            return Rect.Parse(text);
        }

        // This matches a target declared as IBrush itself and any type deriving from Brush.
        if (targetType == typeof(IBrush) || typeof(Brush).IsAssignableFrom(targetType))
        {
            return Brush.Parse(text);
        }

        // Last resort: the type's registered converter.
        var converter = TypeDescriptor.GetConverter(targetType);
        // A type with no specific converter gets the base TypeConverter, which throws
        // NotSupportedException. ConvertForSet's catch then reports that as InvalidParams.
        return converter.ConvertFromInvariantString(text);
    }

    private static ValueDto EncodeNumber(object value)
        => ProtocolValueRules.Bounded(ValueKind.Number, ProtocolValueRules.SafeText(value), value.GetType().Name, summary: null, truncated: false, MaxTextLength);

    private static ValueDto EncodeBrush(IBrush brush)
    {
        var typeName = brush.GetType().Name;
        if (brush is ISolidColorBrush solid)
        {
            // The summary keeps the readable colour plus opacity. The text is the 32-bit colour as
            // eight lowercase hex digits, so opaque red gives "#ffff0000".
            var summary = ProtocolValueRules.SafeText(solid.Color) + ", opacity " + ProtocolValueRules.SafeText(solid.Opacity);
            var hex = $"#{solid.Color.ToUInt32():x8}";
            return ProtocolValueRules.Bounded(ValueKind.Brush, hex, typeName, summary, truncated: false, MaxTextLength);
        }

        // Non-solid brushes get no text, only their type name as summary.
        return ProtocolValueRules.Bounded(ValueKind.Brush, text: null, typeName, summary: typeName, truncated: false, MaxTextLength);
    }

    /// <summary>
    /// Detects an Avalonia binding instance by type name, without compiling a reference to
    /// the binding types. Deriving from <c>Avalonia.Data.BindingBase</c> or implementing
    /// <c>Avalonia.Data.IBinding</c> both qualify, so the summary names the actual binding type.
    /// </summary>
    private static bool IsBindingBase(object value)
    {
        // The base-type chain is compared by full name, so only the exact Avalonia type name
        // matches. A same-named type in another namespace does not count.
        for (var type = value.GetType(); type != null; type = type.BaseType)
        {
            if (type.FullName == "Avalonia.Data.BindingBase")
            {
                return true;
            }
        }

        // GetInterfaces includes interfaces inherited from base types, so an indirect IBinding
        // implementation is still found.
        foreach (var candidate in value.GetType().GetInterfaces())
        {
            if (candidate.FullName == "Avalonia.Data.IBinding")
            {
                return true;
            }
        }

        return false;
    }

    private static ValueDto EncodeBinding(object value)
    {
        var typeName = value.GetType().Name;
        return ProtocolValueRules.Bounded(ValueKind.Binding, text: null, typeName, typeName, truncated: false, MaxTextLength);
    }

    private static ValueDto EncodeTemplate(object value)
    {
        var typeName = value.GetType().Name;
        return ProtocolValueRules.Bounded(ValueKind.Template, text: null, typeName, typeName, truncated: false, MaxTextLength);
    }

    private static ValueDto EncodeControlRef(Control control)
    {
        var typeName = control.GetType().Name;
        // A Button named "Ok" is summarized as "Button#Ok". An unnamed one is just "Button".
        var name = string.IsNullOrEmpty(control.Name) ? typeName : typeName + "#" + control.Name;
        return ProtocolValueRules.Bounded(ValueKind.ControlRef, text: null, typeName, name, truncated: false, MaxTextLength);
    }

    private static ValueDto EncodeCollection(System.Collections.IEnumerable enumerable)
    {
        var typeName = enumerable.GetType().Name;
        var sample = new List<string>(CollectionSampleCount);

        // Any throw while enumerating must be contained inside this inspected value,
        // never escape the total Encode codec.
        string? failureNote = null;
        System.Collections.IEnumerator? iterator = null;
        try
        {
            iterator = enumerable.GetEnumerator();
            // Enumeration stops after CollectionSampleCount items, so a huge or endless sequence
            // costs at most three successful MoveNext calls.
            while (sample.Count < CollectionSampleCount && iterator.MoveNext())
            {
                sample.Add(ShortText(iterator.Current));
            }
        }
        catch (Exception error)
        {
            failureNote = "<" + error.GetType().Name + " while enumerating>";
        }
        finally
        {
            // Dispose has its own guard. A dispose failure is recorded only when enumeration
            // itself did not already fail, so the first error is the one reported.
            try
            {
                (iterator as IDisposable)?.Dispose();
            }
            catch (Exception error)
            {
                failureNote ??= "<" + error.GetType().Name + " while enumerating>";
            }
        }

        // For example, a List<int> holding 1, 2, 3, 4 gives "count: 4; first: 1, 2, 3", and an
        // empty list gives "count: 0; first: ". A sequence that is not an ICollection, such as a
        // LINQ query, gets no count prefix.
        var summary = failureNote ?? "first: " + string.Join(", ", sample);
        if (enumerable is System.Collections.ICollection counted)
        {
            string countText;
            try
            {
                // Count is read in a guard because a custom ICollection may throw. The exception
                // type name then stands in for the number.
                countText = counted.Count.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception error)
            {
                countText = "<" + error.GetType().Name + ">";
            }

            summary = "count: " + countText + "; " + summary;
        }

        return ProtocolValueRules.Bounded(ValueKind.Collection, text: null, typeName, summary, truncated: false, MaxTextLength);
    }

    private static ValueDto EncodeComplex(object value)
    {
        var typeName = value.GetType().Name;
        // Complex values carry their SafeText form as text and the type name as summary.
        // ConvertForSet still refuses this kind.
        return ProtocolValueRules.Bounded(ValueKind.Complex, ProtocolValueRules.SafeText(value), typeName, typeName, truncated: false, MaxTextLength);
    }

    /// <summary>One collection item summarized to at most <see cref="CollectionSampleLength"/> characters.</summary>
    private static string ShortText(object? item)
    {
        if (item == null)
        {
            return "null";
        }

        var text = ProtocolValueRules.SafeText(item);
        // Longer text is cut to the first 32 characters, with no marker added. For example, a
        // 40-character item keeps only its first 32.
        return text.Length > CollectionSampleLength ? text[..CollectionSampleLength] : text;
    }
}
