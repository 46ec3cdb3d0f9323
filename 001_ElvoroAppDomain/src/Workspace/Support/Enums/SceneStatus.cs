namespace Elvoro.AppDomain.Workspace.Support.Enums;

/// <summary>
/// How far a scene has progressed through the draft lifecycle (schema
/// v0.8.2+). A column-one chip value.
/// </summary>
public enum SceneStatus
{
    /// <summary>
    /// Stages run in this order from outline to done, so code that compares them by value depends
    /// on it.
    /// </summary>
    Outline,
    Draft,
    Revised,
    Done
}
