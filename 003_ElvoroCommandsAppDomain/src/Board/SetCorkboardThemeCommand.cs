using System;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Board;

/// <summary>
/// Sets <see cref="CorkboardManager.ActiveTheme"/>, capturing the prior theme at admission and
/// restoring it on Undo.
/// </summary>
public sealed class SetCorkboardThemeCommand : Command
{
    private readonly System.Func<Elvoro.AppDomain.Corkboard.CorkboardManager> _resolveCorkboard;
    private SnippetColorTheme? _previous;
    private readonly SnippetColorTheme _newTheme;

    public SetCorkboardThemeCommand(
        System.Func<Elvoro.AppDomain.Corkboard.CorkboardManager> resolveCorkboard,
        SnippetColorTheme newTheme)
    {
        _resolveCorkboard = resolveCorkboard;
        _newTheme = newTheme
            ?? throw new ArgumentNullException(nameof(newTheme));
    }

    /// <summary>Corkboard state changed on both Do and Undo.</summary>
    public override ChangeSet DescribeChanges() =>
        CommandChangeScope.Describe<CorkboardManager>(ChangeAspects.Metadata);

    /// <summary>(Compatibility) Direct-reference ctor that wraps the instance in a resolver.</summary>
    public SetCorkboardThemeCommand(CorkboardManager corkboard, SnippetColorTheme newTheme)
        : this(() => corkboard, newTheme) { }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        // The prior theme is captured at admission, so undo restores whatever was active when the
        // command ran.
        _previous = _resolveCorkboard().ActiveTheme;
    }

    protected override Elvoro.Core.CommandCore.Command CreateShadowCommand()
    {
        var clone = _resolveCorkboard().CloneShallow();

        return new SetCorkboardThemeCommand(() => clone, _newTheme);
    }

    // Setting the already-active theme is a no-op: Do/Undo are unreachable and nothing is
    // recorded or materialized.
    protected override bool HasWork() => !ReferenceEquals(_resolveCorkboard().ActiveTheme, _newTheme);

    protected override void DoExecute()
    {
        _resolveCorkboard().ActiveTheme = _newTheme;
    }

    protected override void DoUndo()
    {
        // _previous is set during admission, which runs before any Do that this Undo reverses.
        _resolveCorkboard().ActiveTheme = _previous!;
    }
}
