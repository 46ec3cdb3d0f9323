/*
 * Bounds checks on list positions, used to decide whether an index or half-open range may be used
 * for a list of a given count.
 */
using Elvoro.Core.Geometry.Ranges;

namespace Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;

public static class ListValidation
{
	public static bool IsValidRange(HalfOpenRange range, int count)
		=> range.Start >= 0 && range.Length >= 0 && range.End <= count;

	public static bool ValidExistingIndex(int count, int index)
		=> index >= 0 && index < count;

	/// <summary>
	/// The upper bound is inclusive, so an index equal to count passes and means inserting at the
	/// end.
	/// </summary>
	public static bool ValidInsertIndex(int count, int index)
		=> index >= 0 && index <= count;
}
