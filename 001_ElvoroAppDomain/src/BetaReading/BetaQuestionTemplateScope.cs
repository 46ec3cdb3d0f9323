namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// Scope a question template is meant for.
/// </summary>
public enum BetaQuestionTemplateScope
{
    /// <summary>One question, asked once on the sheet's whole-story block.</summary>
    WholeStory,

    /// <summary>One question, asked on the block of each folder at a chosen depth.</summary>
    ChapterLevel,
}
