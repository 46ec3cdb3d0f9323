using System.Linq;

namespace Elvoro.VisualCore.Analytics.Review;

/// <summary>
/// Severity label and project-state meaning of a severity. Label and Meaning
/// are one value per class.
/// </summary>
public static class ReviewSeverityDisplay
{
   /// <summary>
   /// Any severity other than Critical or Caution, including an undefined enum value, falls to
   /// "Info", so the method never throws on an unknown input.
   /// </summary>
   public static string Label(ReviewSeverity severity) => severity switch
   {
      ReviewSeverity.Critical => "Critical",
      ReviewSeverity.Caution => "Caution",
      _ => "Info",
   };

   /// <summary>
   /// Follows the same fallback as Label, so an unmatched severity always pairs the "Info" label
   /// with the structural description.
   /// </summary>
   public static string Meaning(ReviewSeverity severity) => severity switch
   {
      ReviewSeverity.Critical => "Project entries conflict, or required data is missing.",
      ReviewSeverity.Caution => "The project contains a structural inconsistency.",
      _ => "The finding describes project structure.",
   };
}
