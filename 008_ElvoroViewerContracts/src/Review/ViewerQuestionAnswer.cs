/*
 * Carries answer text for one question, keyed to a response target.
 */
using System;

namespace Elvoro.Viewer.Contracts.Review;

public sealed record ViewerQuestionAnswer
(
    Guid QuestionId,
    ViewerResponseTargetKey Target,
    string Text
);
