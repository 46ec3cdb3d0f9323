/*
 * Holds two comparable values sorted so that Low never compares greater than High, whatever order
 * they arrive in; OrderedPair.Of builds one with type inference.
 */
namespace Elvoro.Core.Support;

public readonly record struct OrderedPair<T> : IEquatable<OrderedPair<T>>
    where T : IComparable<T>
{
    public T Low { get; }
    public T High { get; }

    public OrderedPair(T first, T second)
    {
        // When the values tie, the first becomes Low; for example, Of(5, 2) gives Low 2 and High
        // 5, so it equals Of(2, 5).
        if (first.CompareTo(second) <= 0)
        {
            Low = first;
            High = second;
        }
        else
        {
            Low = second;
            High = first;
        }
    }

    public void Deconstruct(out T low, out T high)
    {
        low = Low;
        high = High;
    }
}

public static class OrderedPair
{
    public static OrderedPair<T> Of<T>(T first, T second) where T : IComparable<T>
        => new(first, second);
}
