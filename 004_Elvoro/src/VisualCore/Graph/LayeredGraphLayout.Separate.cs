namespace Elvoro.VisualCore.Graph;

public static partial class LayeredGraphLayout
{
    /// <summary>
    /// Moves the layer's nodes as close to their target Ys as the layer allows, keeping their order
    /// and at least <paramref name="spacing"/> between neighbouring boxes. A top-down pass pushes
    /// each node below its upper neighbour, a bottom-up pass pushes each above its lower
    /// neighbour; the two placements both keep the spacing, so their average does too, and it
    /// does not favour either end of the layer.
    /// </summary>
    private static void Separate(WorkGraph work, List<int> layer, double[] target, double spacing)
    {
        int count = layer.Count;
        if (count == 0)
        {
            return;
        }

        var down = new double[count];
        var up = new double[count];

        down[0] = target[0];
        for (int i = 1; i < count; i++)
        {
            down[i] = Math.Max(target[i], down[i - 1] + Gap(work, layer, i - 1, spacing));
        }

        up[count - 1] = target[count - 1];
        for (int i = count - 2; i >= 0; i--)
        {
            up[i] = Math.Min(target[i], up[i + 1] - Gap(work, layer, i, spacing));
        }

        for (int i = 0; i < count; i++)
        {
            work.SetY(layer[i], (down[i] + up[i]) / 2.0);
        }
    }

    /// <summary>
    /// Smallest centre distance between the node at <paramref name="index"/> and the next one:
    /// half of each height plus the spacing, as in the first placement.
    /// </summary>
    private static double Gap(WorkGraph work, List<int> layer, int index, double spacing) =>
        work.Height(layer[index]) / 2.0 + spacing + work.Height(layer[index + 1]) / 2.0;
}
