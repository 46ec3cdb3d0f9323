namespace Elvoro.Core.Support.Contracts.Commands.Attributes;

/// <summary>
/// Marks a command that enters the undo history. The argument names the member that declares
/// the change-set the command's undo and redo produce (usually DescribeChanges).
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class HistoryUndoableAttribute : Attribute
{
    public HistoryUndoableAttribute(string changeSetMember)
    {
        ChangeSetMember = changeSetMember;
    }

    public string ChangeSetMember { get; }
}
