using System;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Metrics;

/// <summary>
/// Definition of a single named numeric measurement.
/// A MetricKey declares the label, numeric range (Min/Max), and default
/// authored display color ("#RRGGBB"). MetricValue stays per-scene
/// (in SceneData.Metrics).
/// </summary>
public sealed class MetricKey
	: Identity<MetricKey, MetricKeyId>,
	  IRecyclable,
	  Core.Support.Interfaces.BaseProperties.IUnique,
	  IName,
	  ICloneable<MetricKey>,
	  ILibraryDefinitionExplore,
	  IExplore
{
	/// <summary>
	/// Mid grey, used when no colour is given and by the name-only constructor.
	/// </summary>
	public const string FallbackColorHex = "#808080";

	/// <summary>
	/// Rejects a null, empty or whitespace name; Min and Max must be finite and are swapped if
	/// reversed.
	/// </summary>
	public MetricKey(MetricKeyId id, string name, double min, double max, string colorHex, bool expectedComplete)
		: base(id)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			throw new ArgumentException("MetricKey name cannot be empty.", nameof(name));
		}

		Name = name;
		// Goes through SetRange so the finiteness check and the swap apply at construction too.
		SetRange(min, max);
		// Fall back rather than storing a blank hex.
		ColorHex = string.IsNullOrWhiteSpace(colorHex) ? FallbackColorHex : colorHex;
		ExpectedComplete = expectedComplete;
	}

	/// <summary>
	/// New id, range 0..10, fallback grey, not expected complete.
	/// </summary>
	public MetricKey(string name)
		: this(MetricKeyId.New(), name, 0d, 10d, FallbackColorHex, false)
	{
	}

	// ──────────────────────────────────────────────
	// DATA
	// ──────────────────────────────────────────────

	public string Name { get; set; }

	double _min;
	double _max;

	/// <summary>
	/// Lower bound of the numeric range. Always ≤ Max. Use
	/// <see cref="SetRange"/> to mutate the pair in one step.
	/// </summary>
	public double Min
	{
		get => _min;
		// Private so Min alone can never be moved past Max; SetRange is the only way in.
		private set => _min = ThrowIfNotFinite(value, nameof(Min));
	}

	/// <summary>
	/// Upper bound of the numeric range. Always ≥ Min. Use
	/// <see cref="SetRange"/> to mutate the pair in one step.
	/// </summary>
	public double Max
	{
		get => _max;
		private set => _max = ThrowIfNotFinite(value, nameof(Max));
	}

	/// <summary>
	/// Set both range bounds together; auto-swaps if the caller passed
	/// <c>min &gt; max</c>. Single funnel for the invariant.
	/// </summary>
	public void SetRange(double min, double max)
	{
		// Both bounds are checked before either is stored, so a failed call leaves the old range
		// intact.
		min = ThrowIfNotFinite(min, nameof(Min));
		max = ThrowIfNotFinite(max, nameof(Max));
		// Swapped rather than rejected: SetRange(10, 0) stores Min 0 and Max 10. Equal bounds are
		// allowed.
		if (min > max)
			(min, max) = (max, min);
		Min = min;
		Max = max;
	}

	/// <summary>
	/// Default authored display color, in "#RRGGBB" form.
	/// </summary>
	public string ColorHex { get; set; }

	static double ThrowIfNotFinite(double value, string propertyName)
	{
		// NaN and both infinities are refused; the message carries the property name and the value
		// it got.
		if (!double.IsFinite(value))
			throw new DomainValidationException(
				$"MetricKey.{propertyName} must be a finite number (got {value}).");
		return value;
	}

	/// <summary>
	/// When true, the metric is expected to be present in every scene (single-track
	/// projection can compute). When false, not every scene carries the value.
	/// </summary>
	public bool ExpectedComplete { get; set; }

	// ──────────────────────────────────────────────

	public MetricKey CloneShallow()
		=> new(Id, Name, Min, Max, ColorHex, ExpectedComplete);
}
