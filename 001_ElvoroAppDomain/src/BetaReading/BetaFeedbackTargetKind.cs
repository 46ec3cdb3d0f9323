namespace Elvoro.AppDomain.BetaReading;

/// <summary>What kind of thing a comment is anchored to.</summary>
public enum BetaFeedbackTargetKind
{
    /// <summary>A single scene.</summary>
    Scene,

    /// <summary>A folder.</summary>
    Folder,
}
