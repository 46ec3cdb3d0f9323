using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Board;

/// <summary>
/// Appends a custom color to <see cref="CorkboardManager.CustomColors"/>, evicting the
/// oldest entry when the FIFO is at capacity (<c>maxColors</c>). Capacity is captured at
/// construction so Undo is symmetric with Do.
/// </summary>
public sealed class AddCustomColorCommand : Command
{
    private readonly System.Func<Elvoro.AppDomain.Corkboard.CorkboardManager> _resolveCorkboard;
    private readonly ItemColor _color;
    private readonly int _maxColors;
    private ItemColor? _evicted;

    public AddCustomColorCommand(
        System.Func<Elvoro.AppDomain.Corkboard.CorkboardManager> resolveCorkboard,
        ItemColor color,
        int maxColors)
    {
        _resolveCorkboard = resolveCorkboard;
        _color = color;
        _maxColors = maxColors;
    }

    /// <summary>Corkboard state changed on both Do and Undo.</summary>
    public override ChangeSet DescribeChanges() =>
        CommandChangeScope.Describe<CorkboardManager>(ChangeAspects.Metadata);

    /// <summary>(Compatibility) Direct-reference ctor that wraps the instance in a resolver.</summary>
    public AddCustomColorCommand(CorkboardManager corkboard, ItemColor color, int maxColors)
        : this(() => corkboard, color, maxColors) { }

    protected override Elvoro.Core.CommandCore.Command CreateShadowCommand()
    {
        var clone = _resolveCorkboard().CloneShallow();

        return new AddCustomColorCommand(() => clone, _color, _maxColors);
    }

    /// <summary>
    /// Adding always changes the list, even for a colour already present, so duplicates are
    /// appended.
    /// </summary>
    protected override bool HasWork() => true;

    protected override void DoExecute()
    {
        var corkboard = _resolveCorkboard();

        // At capacity the oldest (index 0) is dropped; e.g. with maxColors 3 and [a,b,c], adding d
        // gives [b,c,d] and records a.
        _evicted = corkboard.CustomColors.Count >= _maxColors ? corkboard.CustomColors[0] : null;

        if (_evicted is not null)
            corkboard.CustomColors.RemoveAt(0);

        corkboard.CustomColors.Add(_color);
    }

    /// <summary>
    /// Nothing to prepare: the evicted colour is recorded during DoExecute itself.
    /// </summary>
    protected override void PrepareUndo()
    {
    }

    protected override void DoUndo()
    {
        var corkboard = _resolveCorkboard();

        // Undo assumes Do's colour is still last; removing the last entry and reinserting the
        // evicted one at 0 restores the prior order.
        if (corkboard.CustomColors.Count > 0)
            corkboard.CustomColors.RemoveAt(corkboard.CustomColors.Count - 1);

        if (_evicted is not null)
            corkboard.CustomColors.Insert(0, _evicted.Value);
    }
}
