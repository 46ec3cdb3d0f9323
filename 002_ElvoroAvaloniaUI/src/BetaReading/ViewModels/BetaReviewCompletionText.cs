using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    /// <summary>
    /// The plain-English language of the Review step's completion section.
    /// </summary>
    /// <remarks>
    /// Keep every sentence here writable by someone who works with words rather
    /// than software. No "prompt", "placeholder", "reply target", "consumer" or
    /// "missing map".
    /// </remarks>
    public static class BetaReviewCompletionText
    {
        /// <summary>The visible heading, in the reader's own words.</summary>
        public const string Title = "Before you send";

        /// <summary>Shown when the author has no name to sign the file with.</summary>
        public const string NameStillBlank = "Your name is still blank.";

        /// <summary>
        /// The plural noun used when the levels have no name. A single level
        /// reads exactly as the story describes it: "scene", "part", "passage",
        /// "chapter".
        /// </summary>
        private const string MixedPlacesNoun = "places in the story";

        /// <summary>How many names to read aloud before collapsing to a count.</summary>
        private const int NamedMetricCap = 2;

        /// <summary>The one affirmative line, when every part is answered.</summary>
        public const string EverythingAnswered = "Everything is answered.";

        /// <summary>
        /// The level's own name, pluralised by its ending. A name that already
        /// ends in "s" is taken as already plural.
        /// </summary>
        public static string PluralNoun( string levelName )
        {
            // Null is rejected outright, while a blank or whitespace-only name falls back to
            // "places in the story" instead of producing a lone "s".
            if ( levelName == null ) throw new System.ArgumentNullException( nameof( levelName ) );
            var name = levelName.Trim().ToLowerInvariant();
            if ( name.Length == 0 ) return MixedPlacesNoun;
            // The check is only on the final letter, so "scene" becomes "scenes", while "chapters"
            // and "class" are left as they are.
            return name.EndsWith( 's' ) ? name : name + "s";
        }

        /// <summary>
        /// "7 of 12 scenes have answers."
        /// </summary>
        public static string Coverage( int answered, int total, string levelName )
        {
            if ( levelName == null ) throw new System.ArgumentNullException( nameof( levelName ) );
            // PluralNoun would also return the mixed noun for a blank name; the earlier check just
            // keeps that rule visible here.
            var noun = levelName.Trim().Length == 0 ? MixedPlacesNoun : PluralNoun( levelName );
            // For example, 1234 of 2000 "scene" reads "1,234 of 2,000 scenes have answers." under
            // the current culture's N0 grouping.
            return $"{answered:N0} of {total:N0} {noun} have answers.";
        }

        /// <summary>
        /// "N required answers are still blank.", followed by the reassurance
        /// that the download is still possible.
        /// </summary>
        public static string RequiredStillBlank( int count ) => count == 1
            ? "1 required answer is still blank. You can download anyway."
            : $"{count:N0} required answers are still blank. You can download anyway.";

        /// <summary>
        /// Zero takes the plural form, so it reads "0 questions about the story are still blank."
        /// </summary>
        public static string StoryQuestionsStillBlank( int count ) => count == 1
            ? "1 question about the story is still blank."
            : $"{count:N0} questions about the story are still blank.";

        public static string WithoutAnswers( int count, string levelName )
        {
            if ( levelName == null ) throw new System.ArgumentNullException( nameof( levelName ) );
            var noun = PluralNoun( levelName );
            // The singular is the trimmed, lower-cased name as given; a blank name yields "1
            // without answers", with nothing between the spaces.
            var singular = levelName.Trim().ToLowerInvariant();
            return count == 1 ? $"1 {singular} without answers" : $"{count:N0} {noun} without answers";
        }

        /// <summary>
        /// The required validation metric's visible words. The names are shown
        /// in the given order and collapsed beyond two, so the sentence stays
        /// short.
        /// </summary>
        public static string StillNeeded( IEnumerable<string> names )
        {
            // A null sequence throws ArgumentNullException in Capped, while an empty one yields
            // just "Still needed: ".
            return "Still needed: " + Capped( names );
        }

        /// <summary>The optional metric's visible words.</summary>
        public static string Optional( IEnumerable<string> names )
        {
            return "Optional: " + Capped( names );
        }

        /// <summary>
        /// The line's visible words beside a check: "3 questions not answered".
        /// Singular when there is one question—no awkward "(s)".
        /// </summary>
        public static string QuestionsNotAnswered( int count )
        {
            // Negative counts are not rejected and print with the plural form.
            return count == 1 ? "1 question not answered" : $"{count:N0} questions not answered";
        }

        /// <summary>
        /// The complete, uncollapsed list, in the given order. Never capped—the
        /// cap is for the visible words only, so a long list stays reachable
        /// rather than gone.
        /// </summary>
        public static string FullList( IEnumerable<string> names )
        {
            // Unlike Capped, this enumerates the names only once, with no copy, and keeps null
            // entries as empty segments.
            if ( names == null ) throw new System.ArgumentNullException( nameof( names ) );
            return string.Join( ", ", names );
        }

        /// <summary>
        /// Two names, then "X and N more", applied once here for every metric
        /// that can have many items.
        /// </summary>
        private static string Capped( IEnumerable<string> names )
        {
            if ( names == null ) throw new System.ArgumentNullException( nameof( names ) );
            // The sequence is copied to an array so it is counted and taken from with a single
            // enumeration.
            var list = names.ToArray();
            if ( list.Length <= NamedMetricCap ) return string.Join( ", ", list );
            var shown = string.Join( ", ", list.Take( NamedMetricCap ) );
            // For example, five names A to E give "A, B and 3 more"; exactly two give "A, B" with
            // no "and".
            return $"{shown} and {list.Length - NamedMetricCap:N0} more";
        }
    }
}
