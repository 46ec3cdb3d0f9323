using System.Collections.Generic;using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Outcomes;

/// <summary>
/// A narrative result — a card in the Outcome Library. This model owns subject arity,
/// scale use, Chronology connector rendering, and whether the result closes the story.
/// </summary>
public sealed class Outcome : Identity<Outcome, OutcomeId>, IRecyclable, ILibraryDefinitionExplore
{
    /// <summary>The placeholder used for a missing hex color.</summary>
    public const string FallbackColorHex = "#7A6F63";
    /// <summary>
    /// Zero is allowed, so a result may need no subjects at all.
    /// </summary>
    public const int MinimumSubjectCount = 0;
    public const int DefaultRequiredSubjectCount = 1;
    public const string DirectionalConnector = "→", MutualConnector = "⟷";

    public Outcome(
        OutcomeId id,
        string name,
        string colorHex,
        int? requiredSubjectCount,
        bool isDirectional = false,
        OutcomeScalePolicy scalePolicy = OutcomeScalePolicy.Optional,
        bool isTerminal = false)
        : base(id)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Outcome name cannot be empty.", nameof(name));
        Name = name;
        // A blank color is replaced with the fallback rather than rejected; the name, by contrast,
        // must not be blank.
        ColorHex = string.IsNullOrWhiteSpace(colorHex) ? FallbackColorHex : colorHex;
        // Null means the default of one subject; an explicit value still goes through range
        // validation.
        SetRequiredSubjectCount(requiredSubjectCount ?? DefaultRequiredSubjectCount);
        IsDirectional = isDirectional;
        // Goes through the setter so an undefined enum value is rejected at construction too.
        SetScalePolicy(scalePolicy);
        IsTerminal = isTerminal;
    }

    public string Name { get; set; }

    public string ColorHex { get; set; }

    /// <summary>Number of subjects one occurrence requires.</summary>
    public int RequiredSubjectCount { get; private set; }
    public void SetRequiredSubjectCount(int requiredSubjectCount)
    {
        // Rejects only negatives; there is no upper bound.
        if (requiredSubjectCount < MinimumSubjectCount)
            throw new ArgumentOutOfRangeException(
                nameof(requiredSubjectCount),
                $"An outcome's required subject count must be at least {MinimumSubjectCount}.");
        RequiredSubjectCount = requiredSubjectCount;
    }

    /// <summary>Whether occurrences record, forbid, or may omit the active scale value.</summary>
    public OutcomeScalePolicy ScalePolicy { get; private set; }
    public void SetScalePolicy(OutcomeScalePolicy scalePolicy)
    {
        // Casting an arbitrary integer to the enum compiles, so defined values are checked
        // explicitly here.
        if (!Enum.IsDefined(scalePolicy))
            throw new ArgumentOutOfRangeException(nameof(scalePolicy), scalePolicy, "Unknown outcome scale policy.");
        ScalePolicy = scalePolicy;
    }

    /// <summary>Direction convention for exactly-two-subject rendering.</summary>
    public bool IsDirectional { get; set; }

    /// <summary>Whether this result closes the story.</summary>
    public bool IsTerminal { get; set; }

    /// <summary>Connector for the exactly-two-subject convention.</summary>
    public string ConnectorGlyph => IsDirectional ? DirectionalConnector : MutualConnector;

    /// <summary>Whether an occurrence has enough subjects for this result.</summary>
    public bool SatisfiesSubjectArity(int subjectCount) => subjectCount >= RequiredSubjectCount;

    /// <summary>Whether an occurrence's supplied scale presence agrees with its result-card policy.</summary>
    public bool SatisfiesScalePolicy(double? scale) => ScalePolicy switch
    {
        OutcomeScalePolicy.Disabled => scale is null,
        OutcomeScalePolicy.Optional => true,
        OutcomeScalePolicy.Required => scale is not null,
        _ => false
    };

    /// <summary>
    /// A new instance with every editable fact copied and the same stable id.
    /// </summary>
    public Outcome CloneShallow() =>
        new(Id, Name, ColorHex, RequiredSubjectCount, IsDirectional, ScalePolicy, IsTerminal);
}
