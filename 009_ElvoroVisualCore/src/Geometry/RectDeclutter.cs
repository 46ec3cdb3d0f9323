namespace Elvoro.VisualCore.Geometry;

/// <summary>The vertical-push collision resolve shared by the declutters, with all
/// geometry in caller-local UI units.</summary>
public static class RectDeclutter
{
    /// <summary>Keeps each item's x-center and spreads the centers vertically until no
    /// two rects overlap and no rect overlaps an obstacle, with a pull-back toward the
    /// original centers between iterations. Bounded and deterministic; each step
    /// settles half the pair overlap plus the gap. Returns each item's resolved
    /// center.</summary>
    public static PointD[] ResolveVertical(
        IReadOnlyList<RectD> items,
        IReadOnlyList<RectD> obstacles,
        double gap = 3,
        int iterations = 24,
        double pullBack = 0.05)
    {
        var count = items.Count;
        var centerY = new double[count];
        RectD At(int i) => items[i].WithCenter(new PointD(items[i].CenterX, centerY[i]));

        var desired = new double[count];
        for (var i = 0; i < count; i++)
        {
            centerY[i] = desired[i] = items[i].CenterY;
        }

        for (var iteration = 0; iteration < iterations; iteration++)
        {
            var moved = false;
            for (var i = 0; i < count; i++)
            {
                for (var j = i + 1; j < count; j++)
                {
                    var a = At(i);
                    var b = At(j);
                    var overlapX = a.OverlapX(b);
                    if (overlapX <= 0)
                    {
                        continue;
                    }

                    var overlapY = a.OverlapY(b);
                    // Rects closer than the gap still get pushed, so gap is kept as spacing, not
                    // only as overlap removal.
                    if (overlapY <= -gap)
                    {
                        continue;
                    }

                    // Each rect moves half, so one step separates the pair by exactly the gap.
                    // Heights 10 and 10 overlapping by 4 with gap 3 push each by 3.5.
                    var push = (overlapY + gap) / 2;
                    // Equal centers resolve with i moving up, which keeps the result
                    // deterministic.
                    if (centerY[i] <= centerY[j])
                    {
                        centerY[i] -= push;
                        centerY[j] += push;
                    }
                    else
                    {
                        centerY[i] += push;
                        centerY[j] -= push;
                    }

                    moved = true;
                }
            }

            for (var i = 0; i < count; i++)
            {
                var rect = At(i);
                foreach (var obstacle in obstacles)
                {
                    // Touching an obstacle is fine here, but a pair within the gap is not, so
                    // obstacle clearance is only enforced on true overlap.
                    if (rect.OverlapX(obstacle) <= 0 || rect.OverlapY(obstacle) <= 0)
                    {
                        continue;
                    }

                    var pushUp = rect.Bottom - obstacle.Y + gap;
                    var pushDown = obstacle.Bottom - rect.Y + gap;
                    // Takes the shorter way out; ties go up. The rect is rebuilt so later
                    // obstacles see the moved position.
                    centerY[i] += pushUp <= pushDown ? -pushUp : pushDown;
                    rect = At(i);
                    moved = true;
                }
            }

            // Stops early once a full pass changes nothing; otherwise overlap may remain after the
            // iteration limit.
            if (!moved)
            {
                break;
            }

            // Skipped on the last iteration so the returned layout is the pushed one, not one
            // pulled back into overlap.
            if (pullBack > 0 && iteration < iterations - 1)
            {
                for (var i = 0; i < count; i++)
                {
                    centerY[i] += (desired[i] - centerY[i]) * pullBack;
                }
            }
        }

        var result = new PointD[count];
        for (var i = 0; i < count; i++)
        {
            result[i] = new PointD(items[i].CenterX, centerY[i]);
        }

        return result;
    }

    /// <summary>Pushes <paramref name="box"/> outward (<paramref name="above"/> decides
    /// the direction) until it clears every rect in <paramref name="placed"/> with
    /// <paramref name="gap"/> on all four sides, checking against the moved box each
    /// pass. Returns the final Y; the caller applies horizontal centering and auxiliary
    /// clamping.</summary>
    public static double StackOutward(
        RectD box,
        IReadOnlyList<RectD> placed,
        double gap,
        bool above,
        int maxPasses)
    {
        var y = box.Y;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            // Inflating by gap detects rects within gap on any side, not just true overlaps.
            var moved = new RectD(box.X, y, box.Width, box.Height).Inflate(gap);
            var stepped = false;
            foreach (var other in placed)
            {
                if (!moved.Overlaps(other))
                {
                    continue;
                }

                if (above)
                {
                    // Only moves further outward, never back, so the result is monotonic across
                    // passes.
                    if (other.Y - gap - box.Height < y)
                    {
                        y = other.Y - gap - box.Height;
                        stepped = true;
                    }
                }
                else if (other.Bottom + gap > y)
                {
                    y = other.Bottom + gap;
                    stepped = true;
                }
            }

            // A pass with no step means the box is clear; hitting maxPasses returns the last Y
            // even if it still overlaps.
            if (!stepped)
            {
                break;
            }
        }

        return y;
    }
}
