using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.VisualCore.Analytics;

namespace Elvoro.AppDomain.Metrics;

/// <summary>
/// Registry of metric keys. The parameterless constructor seeds the four defaults; the other wraps
/// a given set with no seeding.
/// </summary>
public sealed class MetricRegistry : ICloneable<MetricRegistry>, IDeepCloneable<MetricRegistry>
{
	/// <summary>
	/// Pinned stable identities for the default keys seeded by every new
	/// registry instance. Locale-independent so authored data and project
	/// files survive a rename or a translation. Metric ids match
	/// <see cref="AnalyticsBuiltInMetricIds"/> so the analytics
	/// projection can read a metric's authored color.
	/// </summary>
	public static readonly Guid DefaultTensionId    = AnalyticsBuiltInMetricIds.Tension;
	public static readonly Guid DefaultEngagementId = AnalyticsBuiltInMetricIds.Engagement;
	public static readonly Guid DefaultClarityId    = AnalyticsBuiltInMetricIds.Clarity;
	public static readonly Guid DefaultPacingId     = AnalyticsBuiltInMetricIds.Pacing;

	/// <summary>
	/// The exhaustive set of default metric definitions. Single source of
	/// truth for the seed. Defaults share the 0..10 range and are seeded with
	/// <c>ExpectedComplete: false</c>.
	/// </summary>
	public static readonly IReadOnlyList<DefaultMetricDefinition> DefaultDefinitions =
	[
		new(DefaultTensionId,    "Tension",    0, 10, "#A05C5C",                                     ExpectedComplete: false),
		new(DefaultEngagementId, "Engagement", 0, 10, "#5C7C99",                                     ExpectedComplete: false),
		new(DefaultClarityId,    "Clarity",    0, 10, "#9C8347",                                     ExpectedComplete: false),
		new(DefaultPacingId,     "Pacing",     0, 10, "#6E8F79",                                     ExpectedComplete: false),
	];

	/// <summary>
	/// Takes the set as given and seeds nothing, so clones and loaded projects keep only their own
	/// keys.
	/// </summary>
	public MetricRegistry(NamedIdentitySet<MetricKey> keys)
	{
		Keys = keys;
	}

	public MetricRegistry()
		: this(new NamedIdentitySet<MetricKey>())
	{
		// Seeding runs only on fresh creation, giving every new registry the defaults under ids
		// shared with analytics.
		SeedDefaults();
	}

	// ──────────────────────────────────────────────
	// DATA
	// ──────────────────────────────────────────────

	public NamedIdentitySet<MetricKey> Keys { get; }

	// ──────────────────────────────────────────────
	// OPERATIONS
	// ──────────────────────────────────────────────

	public void RegisterKey(MetricKey key)
	{
		Keys.Add(key, false);
	}

	public void UnregisterKey(MetricKey key)
	{
		Keys.Remove(key);
	}

	public void RenameKey(MetricKey key, string newName)
	{
		Keys.Rename(key, newName, false);
	}

	/// <summary>
	/// Scenes that carry a <see cref="MetricValue"/> for <paramref
	/// name="metricKeyId"/>. The caller passes the project's full scene
	/// list.
	/// </summary>
	public IReadOnlyList<SceneData> FindUsages(
		MetricKeyId metricKeyId,
		IEnumerable<SceneData> allScenes)
	{
		// Each matching scene appears once, even if it holds several values for the key; scenes
		// with none are left out.
		return allScenes
			.Where(scene => scene.Metrics.Items.Any(value => value.MetricKeyId == metricKeyId))
			.ToList();
	}

	public MetricRegistry CloneShallow()
		=> new(Keys.CloneShallow());

	/// <summary>
	/// Each key is copied through its own CloneShallow, so range or colour edits on the copy stay
	/// off the source.
	/// </summary>
	public MetricRegistry CloneDeep()
		=> new(Keys.Clone(key => key.CloneShallow(), false));

	// ──────────────────────────────────────────────
	// INTERNALS
	// ──────────────────────────────────────────────

	private void SeedDefaults()
	{
		// Each definition passes through the MetricKey constructor, so the seed gets the same
		// range and colour checks as user keys.
		foreach (DefaultMetricDefinition definition in DefaultDefinitions)
		{
			Keys.Add(new MetricKey(
				new MetricKeyId(definition.Id),
				definition.Name,
				definition.Min,
				definition.Max,
				definition.ColorHex,
				definition.ExpectedComplete), false);
		}
	}
}
