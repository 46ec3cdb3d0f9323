/*
 * Index arithmetic that turns a drop position into the position used once a block has been taken
 * out.
 */
using Elvoro.Core.Geometry.Ranges;

namespace Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;

public static class DropIndexMath
{
    public static int GapToSlot(int gapIndex, int blockStart)
    {
        if (gapIndex > blockStart) return gapIndex - 1;
        return gapIndex;
    }
}

public static class MoveUtils
{
    internal static int GetShiftDropIndex(HalfOpenRange range, int dropIndex)
    {
        // A drop at or past the range start moves back by Length - 1: Start 2, Length 3 and drop 7
        // give 5, while a drop at 1 stays 1.
        if (dropIndex >= range.Start)
            return dropIndex - range.Length + 1;
        return dropIndex;
    }
}
