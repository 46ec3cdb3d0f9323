/*
 * Keeps the set of Outcome definitions that scenes and focus connectors refer to in their
 * consequences. The parameterless constructor seeds the eight entries of DefaultDefinitions. The
 * set-taking constructor uses the given set as is, which is how both clone methods avoid seeding
 * twice. CountUsages walks the consequence lists of the passed scenes and connectors to total how
 * often one outcome is used.
 */
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Outcomes;

public sealed class OutcomeRegistry : ICloneable<OutcomeRegistry>, IDeepCloneable<OutcomeRegistry>
{
	/// <summary>
	/// Pinned stable identities for the default keys seeded by every new
	/// registry instance. Locale-independent so authored data and project
	/// files survive a rename or a translation.
	/// </summary>
	public static readonly Guid DefaultDiesId           = new("c0000001-0000-0000-0000-000000000000");
	public static readonly Guid DefaultLeavesId         = new("c0000002-0000-0000-0000-000000000000");
	public static readonly Guid DefaultInjuredId        = new("c0000003-0000-0000-0000-000000000000");
	public static readonly Guid DefaultHealedId         = new("c0000004-0000-0000-0000-000000000000");
	public static readonly Guid DefaultLostRelationshipId = new("c0000005-0000-0000-0000-000000000000");
	public static readonly Guid DefaultNewRelationshipId  = new("c0000006-0000-0000-0000-000000000000");
	public static readonly Guid DefaultLearnedTruthId   = new("c0000007-0000-0000-0000-000000000000");
	public static readonly Guid DefaultBetrayedId       = new("c0000008-0000-0000-0000-000000000000");

	/// <summary>
	/// The exhaustive set of default outcome definitions. Single-subject is
	/// the default; only Betrayed is directional (the betrayer betrays the
	/// betrayed). Single source of truth for the seed.
	/// </summary>
	public static readonly IReadOnlyList<DefaultOutcomeDefinition> DefaultDefinitions =
	[
		new(DefaultDiesId,            "Dies",                "#6F675C", 1, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: true),
		new(DefaultLeavesId,          "Leaves",              "#A8794C", 1, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: true),
		new(DefaultInjuredId,         "Injured",             "#A94F3D", 1, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: false),
		new(DefaultHealedId,          "Healed",              "#4F7F46", 1, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: false),
		new(DefaultLostRelationshipId,"Lost Relationship",   "#7E6488", 2, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: false),
		new(DefaultNewRelationshipId, "New Relationship",    "#5C7C99", 2, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: false),
		new(DefaultLearnedTruthId,    "Learned Truth",       "#9C8347", 1, IsDirectional: false, ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: false),
		new(DefaultBetrayedId,        "Betrayed",            "#A05C5C", 2, IsDirectional: true,  ScalePolicy: OutcomeScalePolicy.Optional, IsTerminal: false),
	];

	/// <summary>
	/// Takes the set without seeding, so a passed set keeps exactly the keys it holds.
	/// </summary>
	public OutcomeRegistry(NamedIdentitySet<Outcome> keys)
	{
		Keys = keys;
	}

	public OutcomeRegistry()
		: this(new NamedIdentitySet<Outcome>())
	{
		// Runs after the empty set exists, so each registry made this way starts with the same
		// eight ids and names.
		SeedDefaults();
	}

	// ──────────────────────────────────────────────
	// DATA
	// ──────────────────────────────────────────────

	public NamedIdentitySet<Outcome> Keys { get; }

	// ──────────────────────────────────────────────
	// OPERATIONS
	// ──────────────────────────────────────────────

	public void RegisterKey(Outcome key)
	{
		Keys.Add(key, false);
	}

	public void UnregisterKey(Outcome key)
	{
		Keys.Remove(key);
	}

	public void RenameKey(Outcome key, string newName)
	{
		Keys.Rename(key, newName, false);
	}

	public Outcome? FindById(Elvoro.Core.Ids.OutcomeId keyId)
	{
		// Linear scan that returns null when no key has the id.
		return Keys.Items.FirstOrDefault(key => key.Id == keyId);
	}

	public int CountUsages(
		Elvoro.Core.Ids.OutcomeId outcomeId,
		IEnumerable<Workspace.Items.Scenes.Data.SceneData> allScenes,
		IEnumerable<Workspace.Items.Focuses.FocusConnect> allConnectors)
	{
		// Counts consequence entries, not scenes, so a scene listing the outcome twice adds 2.
		int sceneCount = allScenes.Sum(scene =>
			scene.Consequences.Items.Count(entry => entry.OutcomeId == outcomeId));
		// Connector consequences count the same way, so the total mixes both sources.
		int connectorCount = allConnectors.Sum(connector =>
			connector.Consequences.Items.Count(entry => entry.OutcomeId == outcomeId));
		// For example, two scenes with one entry each and one connector with one entry give 3. A
		// result of 0 means no passed scene or connector refers to the outcome.
		return sceneCount + connectorCount;
	}

	public OutcomeRegistry CloneShallow()
		=> new(Keys.CloneShallow());

	/// <summary>
	/// Builds the new set by passing every Outcome through its own CloneShallow.
	/// </summary>
	public OutcomeRegistry CloneDeep()
		=> new(Keys.Clone(key => key.CloneShallow(), false));

	// ──────────────────────────────────────────────
	// INTERNALS
	// ──────────────────────────────────────────────

	private void SeedDefaults()
	{
		// Adds in list order, copying each definition's fields into a new Outcome under the pinned
		// id, so a name or color can later change while the id stays the same.
		foreach (DefaultOutcomeDefinition definition in DefaultDefinitions)
		{
			Keys.Add(new Outcome(
				new Elvoro.Core.Ids.OutcomeId(definition.Id),
				definition.Name,
				definition.ColorHex,
				definition.RequiredSubjectCount,
				definition.IsDirectional,
				definition.ScalePolicy,
				definition.IsTerminal), false);
		}
	}
}
