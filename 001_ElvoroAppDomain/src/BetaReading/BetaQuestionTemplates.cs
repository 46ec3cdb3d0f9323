/*
 * Provides three built-in question sets, each made of a name, a one-line description and three
 * prompts that carry a scope. Sets gathers them in the order casual, per-chapter, wrap-up. An
 * entry built without a scope falls back to WholeStory.
 */
using System.Collections.Generic;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>One question a template set pre-fills.</summary>
public sealed record BetaQuestionTemplateEntry(string Prompt, BetaQuestionTemplateScope Scope = BetaQuestionTemplateScope.WholeStory);

/// <summary>A named pre-fillable question set.</summary>
public sealed record BetaQuestionTemplateSet(string Name, string Description, IReadOnlyList<BetaQuestionTemplateEntry> Questions);

/// <summary>
/// The built-in starter sets (Casual reader, Per-chapter check-in, Whole-story wrap-up).
/// </summary>
public static class BetaQuestionTemplateCatalog
{
    /// <summary>
    /// All three prompts pass WholeStory explicitly, which matches the entry default, so removing
    /// the argument would not change their scope.
    /// </summary>
    public static readonly BetaQuestionTemplateSet CasualReader = new(
        "Casual reader",
        "Gut reactions and enjoyment, no craft vocabulary required.",
        new[]
        {
            new BetaQuestionTemplateEntry("What kept you reading, and what made you want to stop?", BetaQuestionTemplateScope.WholeStory),
            new BetaQuestionTemplateEntry("Which character did you like the most, and which one bothered you?", BetaQuestionTemplateScope.WholeStory),
            new BetaQuestionTemplateEntry("Was there any point where you got confused or lost track of what was happening?", BetaQuestionTemplateScope.WholeStory)
        });

    /// <summary>
    /// This is the only built-in set whose prompts are scoped at ChapterLevel; the other two use
    /// WholeStory throughout.
    /// </summary>
    public static readonly BetaQuestionTemplateSet PerChapterCheckIn = new(
        "Per-chapter check-in",
        "Short, answered chapter by chapter, catches foreshadowing as it lands.",
        new[]
        {
            new BetaQuestionTemplateEntry("What's the one thing you'll remember from this chapter?", BetaQuestionTemplateScope.ChapterLevel),
            new BetaQuestionTemplateEntry("What do you predict happens next?", BetaQuestionTemplateScope.ChapterLevel),
            new BetaQuestionTemplateEntry("Is there anything you want answered soon?", BetaQuestionTemplateScope.ChapterLevel)
        });

    /// <summary>
    /// Sets is initialized after this field because static readonly fields are set in declaration
    /// order. If Sets were moved above any of the three set fields, its array would hold null for
    /// each field not yet assigned.
    /// </summary>
    public static readonly BetaQuestionTemplateSet WholeStoryWrapUp = new(
        "Whole-story wrap-up",
        "One full look back, asked once the story is finished.",
        new[]
        {
            new BetaQuestionTemplateEntry("Did the ending pay off what the opening promised?", BetaQuestionTemplateScope.WholeStory),
            new BetaQuestionTemplateEntry("Which character's arc landed the hardest, and which fell flat?", BetaQuestionTemplateScope.WholeStory),
            new BetaQuestionTemplateEntry("How does the whole thing sit with you now that you've had time to think about it?", BetaQuestionTemplateScope.WholeStory)
        });

    /// <summary>All built-in sets.</summary>
    public static readonly IReadOnlyList<BetaQuestionTemplateSet> Sets = new[] { CasualReader, PerChapterCheckIn, WholeStoryWrapUp };
}
