using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// Draft status mismatch (diagnostic): a scene whose word count contradicts
/// its status. A status that claims words but has none is a mismatch, and so
/// is a status that claims no words on a scene with a substantial word count.
/// Findings follow the order of the input and point to the Manuscript pane.
public static class DraftStatusMismatchCalculator
{
    // Word count from which a scene counts as substantial.
    public const int SubstantialWordCountThreshold = 300;

    /// <summary>
    /// Scenes with a zero word count or a blank status claim are never flagged unless the other
    /// condition holds; negative word counts fall through both checks.
    /// </summary>
    public static ImmutableArray<ReviewFinding> Calculate(IReadOnlyList<DraftStatusMismatchSceneInput> scenes)
    {
        ArgumentNullException.ThrowIfNull(scenes);

        ImmutableArray<ReviewFinding>.Builder findings = ImmutableArray.CreateBuilder<ReviewFinding>();
        foreach (DraftStatusMismatchSceneInput scene in scenes)
        {
            // Only exactly zero counts as empty, so a scene of 1 word under a claiming status
            // passes.
            bool claimsButEmpty = scene.StatusClaimsWords && scene.WordCount == 0;
            bool substantialButUnclaimed =
                !scene.StatusClaimsWords && scene.WordCount >= SubstantialWordCountThreshold;
            if (!claimsButEmpty && !substantialButUnclaimed)
            {
                continue;
            }

            // The two branches are exclusive because they test opposite values of
            // StatusClaimsWords, so the ternary picks the right wording.
            string statement = claimsButEmpty
                ? $"\"{scene.Title}\": marked {scene.StatusLabel}, no manuscript words."
                : $"\"{scene.Title}\": marked {scene.StatusLabel}, {scene.WordCount:N0} manuscript words.";

            // TagId and RelatedTagId are empty and SceneIndex is -1 because this finding concerns a single
            // scene, not a tag or position.
            findings.Add(new ReviewFinding(
                Kind: ReviewFindingKind.DraftStatusMismatch,
                Message: statement,
                TagId: Guid.Empty,
                RelatedTagId: Guid.Empty,
                SceneIndex: -1,
                AffectedScenes: ImmutableArray.Create(new AffectedSceneRef(scene.SceneId, scene.Title, null)),
                Target: new ReviewFindingTarget(PaneTarget.Manuscript)));
        }

        return findings.ToImmutable();
    }
}
