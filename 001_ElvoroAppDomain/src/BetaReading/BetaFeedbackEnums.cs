namespace Elvoro.AppDomain.BetaReading;

/// <summary>Discriminator for what a feedback entry carries.</summary>
public enum BetaFeedbackItemKind
{
    /// <summary>Short note on a scene or folder.</summary>
    Comment,

    /// <summary>Long-form observation on a scene's text.</summary>
    Annotation,

    /// <summary>A reply to a question on a sheet.</summary>
    QuestionAnswer,
}

/// <summary>The author's own per-item workflow state over incoming feedback.</summary>
public enum BetaFeedbackDisposition
{
    /// <summary>Not yet triaged by the author.</summary>
    None,

    /// <summary>Flagged to do.</summary>
    ToDo,

    /// <summary>Marked for reconsideration later.</summary>
    Considering,

    /// <summary>The author has addressed this feedback.</summary>
    Done,

    /// <summary>The author chose not to act on this feedback.</summary>
    Declined,
}

/// <summary>Optional reaction a beta reader applies alongside their comment.</summary>
public enum BetaFeedbackReaction
{
    /// <summary>No reaction selected.</summary>
    None,

    /// <summary>The reader loved this part.</summary>
    LovedIt,

    /// <summary>The reader was confused.</summary>
    Confused,

    /// <summary>Something felt off to the reader.</summary>
    FeltOff,
}
