/*
 * Three Review severity levels, with implicit values from Critical (0) to Informational (2).
 */
namespace Elvoro.VisualCore.Analytics.Review;

public enum ReviewSeverity
{
    Critical,
    Caution,
    Informational
}
