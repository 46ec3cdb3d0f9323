/*
 * Builds the fixed set of built-in trait keys, each with a name, a writing prompt and an id made
 * by Key from a numeric suffix. Key prints the suffix as twelve zero-padded decimal digits in the
 * last group of a fixed Guid pattern, so suffix 7 gives 70000000-0000-0000-0000-000000000007 and
 * the same id comes back in every run. All holds the thirty keys numbered 1 to 18 and 22 to 33;
 * the keys numbered 34 to 36 are left out of it. DefaultTagTypes takes the extra whitelisted keys
 * of each built-in type from these fields.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library.Tags.Defaults;

/// <summary>
/// The built-in trait keys. They are shared templates: projects register shallow clones with the
/// same ids, so the ids must never change.
/// </summary>
public static class DefaultTraitKeys
{
    /// <summary>
    /// Each suffix must differ from every other one, because two keys given the same suffix would
    /// parse to the same Guid and share one TraitKeyId.
    /// </summary>
    public static readonly TraitKey Description = Key(1, "Description", "What does it look like at first sight?");
    public static readonly TraitKey Personality = Key(2, "Personality", "How does this character come across?");
    public static readonly TraitKey Relationships = Key(3, "Relationships", "Who matters to them, and how?");
    public static readonly TraitKey Motivation = Key(4, "Motivation", "What do they want, and why now?");
    public static readonly TraitKey CharacterArc = Key(5, "Character Arc", "How do they change over the story?");
    public static readonly TraitKey Flaws = Key(6, "Flaws", "What gets in their own way?");
    public static readonly TraitKey Secrets = Key(7, "Secrets", "What is hidden, and from whom?");
    public static readonly TraitKey History = Key(8, "History", "What happened here before the story?");
    public static readonly TraitKey Culture = Key(9, "Culture", "What customs and beliefs hold here?");
    public static readonly TraitKey Atmosphere = Key(10, "Atmosphere", "How does it feel to be here?");
    public static readonly TraitKey PowerSource = Key(11, "Power Source", "Where does the power come from?");
    public static readonly TraitKey Limitations = Key(12, "Limitations", "What can it not do, and what does it cost?");
    /// <summary>
    /// DefaultTagTypes whitelists this key as an extra for both Character and Location.
    /// </summary>
    public static readonly TraitKey RoleInStory = Key(13, "Role in Story", "What does it do for the story?");
    public static readonly TraitKey Leadership = Key(14, "Leadership", "Who leads, and how?");
    public static readonly TraitKey Membership = Key(15, "Membership", "Who belongs, and how do they join?");
    public static readonly TraitKey Condition = Key(16, "Condition", "What state is it in?");
    /// <summary>
    /// DefaultTagTypes whitelists this key as an extra for both Item and Organization.
    /// </summary>
    public static readonly TraitKey Resources = Key(17, "Resources", "What does it have to draw on?");
    /// <summary>
    /// This is the last key of the unbroken run from 1 to 18. A new key needs a suffix that no key
    /// already uses, such as 37, because 19 to 21 and 34 to 36 are taken.
    /// </summary>
    public static readonly TraitKey Fears = Key(18, "Fears", "What are they afraid of?");

    // Suffixes 19 to 21 belong to template-bespoke keys, so the numbering resumes at 22.
    public static readonly TraitKey Health = Key(22, "Health", "How well are they, in body and mind?");
    /// <summary>
    /// The keys from here through Reputation are all whitelisted as Character extras in
    /// DefaultTagTypes, and Reputation is an Organization extra as well.
    /// </summary>
    public static readonly TraitKey Mannerisms = Key(23, "Mannerisms", "What habits and tics give them away?");
    public static readonly TraitKey Spouse = Key(24, "Spouse", "Who are they married to?");
    public static readonly TraitKey Sibling = Key(25, "Sibling", "Who are their brothers and sisters?");
    public static readonly TraitKey Parent = Key(26, "Parent", "Who raised them?");
    public static readonly TraitKey Friend = Key(27, "Friend", "Who do they trust?");
    public static readonly TraitKey Rival = Key(28, "Rival", "Who stands against them?");
    public static readonly TraitKey LoveInterest = Key(29, "Love Interest", "Who do they love?");
    public static readonly TraitKey Occupation = Key(30, "Occupation", "What do they do for a living?");
    public static readonly TraitKey Reputation = Key(31, "Reputation", "What do others say about them?");
    /// <summary>
    /// This key is whitelisted only as a Location extra.
    /// </summary>
    public static readonly TraitKey PartOf = Key(32, "Part Of", "What larger place is this part of?");
    /// <summary>
    /// This key is whitelisted as an extra for both Item and Magic.
    /// </summary>
    public static readonly TraitKey MagicalProperties = Key(33, "Magical Properties", "What can it do that it should not?");

    /// <summary>
    /// The unique character traits of the templates. They are registered only by a template that uses
    /// them, so they are not part of <see cref="All"/>.
    /// </summary>
    public static readonly TraitKey Interiority = Key(34, "Interiority", "What goes on inside them that they never say?");
    /// <summary>
    /// Voice and Archetype are also left out of All, like Interiority.
    /// </summary>
    public static readonly TraitKey Voice = Key(35, "Voice", "How do they sound on the page?");
    /// <summary>
    /// All is declared below every key, and static initializers run in textual order. If the list
    /// were moved above the keys, it would be filled with nulls.
    /// </summary>
    public static readonly TraitKey Archetype = Key(36, "Archetype", "What role do they play at the table?");

    /// <summary>
    /// Every key a new project registers, in the order they are registered.
    /// </summary>
    public static readonly IReadOnlyList<TraitKey> All =
    [
        Description,
        Personality,
        Relationships,
        Motivation,
        CharacterArc,
        Flaws,
        Secrets,
        History,
        Culture,
        Atmosphere,
        PowerSource,
        Limitations,
        RoleInStory,
        Leadership,
        Membership,
        Condition,
        Resources,
        Fears,
        Health,
        Mannerisms,
        Spouse,
        Sibling,
        Parent,
        Friend,
        Rival,
        LoveInterest,
        Occupation,
        Reputation,
        PartOf,
        MagicalProperties
    ];

    /// <summary>Built-in cards; stable across projects and runs.</summary>
    private static TraitKey Key(int idSuffix, string name, string prompt)
        => new(new TraitKeyId(Guid.Parse($"70000000-0000-0000-0000-{idSuffix:000000000000}")), name, prompt);
}
