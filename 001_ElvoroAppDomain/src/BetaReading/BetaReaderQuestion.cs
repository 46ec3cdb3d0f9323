using System;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// One reader-facing prompt with the response level and optional target to
/// which its answer belongs.
/// </summary>
public sealed record BetaReaderQuestion
{
    /// <summary>
    /// Validates the pairing of scope, level key and target id: whole-story takes neither, a
    /// level-scoped question takes a level key only, and a target-scoped question takes both.
    /// </summary>
    public BetaReaderQuestion(
        Guid id,
        string prompt,
        BetaReaderQuestionScope scope,
        string scopeLevelKey,
        Guid scopeTargetId)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A question id cannot be empty.", nameof(id));
        }

        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(scopeLevelKey);
        // The whole-story check uses Length rather than a whitespace test, so a key of only spaces
        // is still rejected here.
        if (scope == BetaReaderQuestionScope.WholeStory && scopeLevelKey.Length > 0)
        {
            throw new ArgumentException(
                "A whole-story question names no response level.",
                nameof(scopeLevelKey));
        }

        if (scope != BetaReaderQuestionScope.WholeStory && string.IsNullOrWhiteSpace(scopeLevelKey))
        {
            throw new ArgumentException(
                "A level- or target-scoped question names its response level.",
                nameof(scopeLevelKey));
        }

        if (scope == BetaReaderQuestionScope.Target && scopeTargetId == Guid.Empty)
        {
            throw new ArgumentException("A target-scoped question names its target.", nameof(scopeTargetId));
        }

        // An empty target id is the marker for "no target", so every scope except Target must
        // carry exactly Guid.Empty.
        if (scope != BetaReaderQuestionScope.Target && scopeTargetId != Guid.Empty)
        {
            throw new ArgumentException("Only a target-scoped question names a target.", nameof(scopeTargetId));
        }

        Id = id;
        Prompt = prompt;
        Scope = scope;
        ScopeLevelKey = scopeLevelKey;
        ScopeTargetId = scopeTargetId;
    }

    /// <summary>
    /// Stable question identity.
    /// </summary>
    public Guid Id { get; }

    public string Prompt { get; }

    /// <summary>Whether the question applies to the whole story, one response level or one target.</summary>
    public BetaReaderQuestionScope Scope { get; }

    /// <summary>Response-level key, or empty for a whole-story question.</summary>
    public string ScopeLevelKey { get; }

    /// <summary>Target identifier, or empty outside target scope.</summary>
    public Guid ScopeTargetId { get; }

    /// <summary>
    /// Shorthand for the one scope that needs neither a level key nor a target.
    /// </summary>
    public static BetaReaderQuestion ForWholeStory(Guid id, string prompt) =>
        new(id, prompt, BetaReaderQuestionScope.WholeStory, string.Empty, Guid.Empty);
}
