namespace XamlMcp.Protocol;

public enum ValueKind
{
    /// <summary>
    /// Null is a value kind distinct from Unset, the last member.
    /// </summary>
    Null,
    Boolean,
    Number,
    String,
    Enum,
    Color,
    Brush,
    Thickness,
    Rect,
    Point,
    Binding,
    Template,
    ControlRef,
    Collection,
    Complex,
    /// <summary>Reading the value threw; Summary names the exception.</summary>
    Error,
    Unset
}
