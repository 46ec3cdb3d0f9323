/*
 * Records a comment and reaction on a scene span given by Start and Length.
 */
using System;

namespace Elvoro.Viewer.Contracts.Review;

public sealed record ViewerReaderAnnotation
(
    Guid AnnotationId,
    Guid SceneId,
    int Start,
    int Length,
    string Excerpt,
    string Comment,
    ViewerReaderReaction Reaction
);
