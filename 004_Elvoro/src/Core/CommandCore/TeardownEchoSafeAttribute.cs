namespace Elvoro.Core.CommandCore;

/// <summary>
/// Marks a command (or its <c>Execute</c> method) whose mutation, when undone, restores the
/// track's <c>FrozenState</c> exactly to what it was at Execute time.
///
/// <para>
/// This is a local in-memory invariant the track cannot check about itself — losslessness
/// is a property of the snapshot strategy, the released-object hook, and the command's data
/// together, visible nowhere in the command's signature. Grep-visible on purpose: when a new
/// undo-mutating op lands, ask "teardown-echo-safe?" and ensure, mark, or run the QA scenario.
/// </para>
///
/// <para>
/// What holds an attribute to account: every mutation the command makes must be either
/// restored by its resnapshot on undo, or declared released.
/// </para>
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method,
    AllowMultiple = false, Inherited = false)]
public sealed class TeardownEchoSafeAttribute : Attribute
{
}
