using Elvoro.AppDomain.Workspace.Support.Enums;

namespace Elvoro.AppDomain.Usage;

/// <summary>
/// The persisted per-day usage ledger — one <see cref="DailyUsage"/> per day the author wrote, newest
/// last. This is the durable record the statistics reports (charts, calendar, streaks) read; it grows
/// by a day the first time a day is written to and nothing further when it isn't, so it stays small.
/// </summary>
public sealed class UsageHistory
{
   /// <summary>
   /// When the project's first active session began (UTC). Persisted so a reopened project keeps its
   /// original start date — the "used since" horizon in the statistics view.
   /// </summary>
   public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;

   /// <summary>The optional daily word-count goal that anchors <see cref="CurrentWordStreak"/>.</summary>
   public int? DailyWordGoal { get; set; }

   /// <summary>The optional daily time goal, in minutes, that anchors <see cref="CurrentTimeStreak"/>.</summary>
   public int? DailyTimeGoalMinutes { get; set; }

   /// <summary>
   /// Keyed and ordered by date, so enumerating Values yields days oldest first; the carry-forward
   /// and delta walks below depend on that order to stop early or chain each day to the previous
   /// one.
   /// </summary>
   private readonly SortedDictionary<DateOnly, DailyUsage> _days = new();

   /// <summary>Every recorded day, oldest first.</summary>
   public IReadOnlyCollection<DailyUsage> Days => _days.Values;

   /// <summary>The usage recorded for a day, or <c>null</c> if the author never wrote that day.</summary>
   public DailyUsage? Find( DateOnly date ) => _days.GetValueOrDefault( date );

   /// <summary>The day's usage record, created as empty when the author first writes that day.</summary>
   public DailyUsage GetOrCreate( DateOnly date )
   {
      // Only the first write for a date allocates a record; later writes that day mutate the same
      // instance, so callers may hold onto the returned reference.
      if ( _days.TryGetValue( date, out var existing ) )
         return existing;

      var fresh = new DailyUsage( date );
      _days[date] = fresh;
      return fresh;
   }

   /// <summary>Adds foreground-active seconds to the day's total. Returns <c>true</c> if persisted usage
   /// changed; non-positive increments leave the ledger untouched.</summary>
   public bool AddActiveSeconds( DateOnly date, int seconds )
   {
      // Zero or negative seconds return false without calling GetOrCreate, so an idle tick never
      // adds an empty day to the ledger.
      if ( seconds <= 0 ) return false;
      GetOrCreate( date ).ActiveSeconds += seconds;
      return true;
   }

   /// <summary>Counts one scene moving forward along the pipeline, on <paramref name="date"/>.
   /// Backward moves and same-state edits aren't recorded. Returns <c>true</c> when the transition
   /// was recorded.</summary>
   public bool RecordTransition( DateOnly date, SceneStatus from, SceneStatus to )
   {
      // Compares enum values, so the check relies on SceneStatus being declared in pipeline order
      // (Outline < Draft < Revised < Done); a backward or same-state move creates no day entry.
      if ( to <= from ) return false;

      var day = GetOrCreate( date );
      switch ( from, to )
      {
         case (SceneStatus.Outline, SceneStatus.Draft): day.OutlineToDraft++; break;
         case (SceneStatus.Draft, SceneStatus.Revised): day.DraftToRevised++; break;
         case (SceneStatus.Revised, SceneStatus.Done): day.RevisedToDone++; break;
         // A skip counts once here rather than once per step jumped, so summing the three named
         // counters understates total steps when skips occur.
         default: day.OtherTransitions++; break; // any advance not along one step (e.g. Outline → Done)
      }
      return true;
   }

   /// <summary>Records the pipeline warning count measured at the close of the day (day-joined stamping).</summary>
   public bool SetWarningCount( DateOnly date, int count )
   {
      var day = Find( date );
      // When there is no day, day?.WarningCount is null and never equals an int, so a missing day
      // always falls through and gets created.
      if ( day?.WarningCount == count ) return false;

      ( day ??= GetOrCreate( date ) ).WarningCount = count;
      return true;
   }

   /// <summary>Records each pipeline status's scene count measured at the close of the day.</summary>
   public bool SetStatusCounts( DateOnly date, int outline, int draft, int revised, int done )
   {
      // Find is used before GetOrCreate so an unchanged snapshot returns false without allocating
      // a day.
      var day = Find( date );
      if ( day is not null
           && day.OutlineCount == outline
           && day.DraftCount == draft
           && day.RevisedCount == revised
           && day.DoneCount == done )
         return false;

      if ( day is null )
         day = GetOrCreate( date );

      day.OutlineCount = outline;
      day.DraftCount = draft;
      day.RevisedCount = revised;
      day.DoneCount = done;
      return true;
   }

   /// <summary>
   /// Records the project's total word count measured at the close of the day (day-joined stamping).
   /// The first count ever recorded seeds the day's <see cref="DailyUsage.WordCountBaseline"/>, so
   /// today's delta still spans the whole pre-existing manuscript.
   /// </summary>
   public bool SetWordCount( DateOnly date, int count )
   {
      var day = Find( date );
      // An existing day with a matching count but no baseline still falls through, so the baseline
      // gets seeded even when the count hasn't moved.
      if ( day?.WordCount == count && day.WordCountBaseline is not null ) return false;

      day ??= GetOrCreate( date );
      // Only the first stamp of a day sets the baseline; later stamps leave it, so a day stamped
      // 1000 then 1250 keeps baseline 1000 and reads as +250 if it is the first recorded day.
      day.WordCountBaseline ??= count;
      day.WordCount = count;
      return true;
   }

   /// <summary>
   /// The most recent warning count recorded on or before <paramref name="date"/> — the carry-forward
   /// basis for a month's daily warning deltas — or <c>null</c> if none is recorded yet.
   /// </summary>
   public int? LatestWarningCountOnOrBefore( DateOnly date )
   {
      int? latest = null;
      foreach ( var day in _days.Values )
      {
         // Days are in date order, so once past the cutoff no later entry can qualify.
         if ( day.Date > date ) break;
         if ( day.WarningCount is { } count ) latest = count;
      }
      return latest;
   }

   /// <summary>
   /// The day-over-day warning delta for each day of a month (<paramref name="monthStart"/> plus the
   /// first <paramref name="daysInMonth"/> days), keyed by day. Positive means more warnings. A day's
   /// delta is against the previous recorded count — the prior day's in-month value, or, on the
   /// month's first day, the latest count recorded before the month — counted only on days with a
   /// recorded count.
   /// </summary>
   public IReadOnlyDictionary<DateOnly, int> WarningDeltasForMonth( DateOnly monthStart, int daysInMonth )
   {
      var deltas = new Dictionary<DateOnly, int>();
      // Seeds from the last count before the month, so the 1st gets a delta against, say, 40
      // recorded on the 28th of the previous month; with nothing earlier the first recorded day in
      // the month yields no delta.
      var previous = LatestWarningCountOnOrBefore( monthStart.AddDays( -1 ) );

      for ( var i = 1; i <= daysInMonth; i++ )
      {
         // Assumes monthStart is the 1st of its month and daysInMonth fits that month; a larger
         // value makes the DateOnly constructor throw.
         var date = new DateOnly( monthStart.Year, monthStart.Month, i );
         if ( Find( date )?.WarningCount is { } count )
         {
            if ( previous is { } prev )
               deltas[date] = count - prev;
            // Days without a recorded count are skipped without resetting the basis, so a gap
            // carries the last count forward: 40 on the 3rd and 45 on the 6th gives +5 on the 6th.
            previous = count;
         }
      }

      return deltas;
   }

   /// <summary>
   /// The day-over-day word-count delta for every recorded day, newest last — the first day measures
   /// from its stamped <see cref="DailyUsage.WordCountBaseline"/> (the manuscript's pre-existing total)
   /// and is included only when it moved. Positive is net growth.
   /// </summary>
   public IReadOnlyDictionary<DateOnly, int> AllWordCountDeltas()
   {
      var deltas = new Dictionary<DateOnly, int>();
      int? previous = null;

      foreach ( var day in _days.Values )
      {
         // Days with only time or transitions recorded are skipped, and the next counted day's
         // delta spans the gap.
         if ( day.WordCount is not { } count ) continue;

         // Later days compare to the previous counted day rather than their own baseline, because
         // the baseline is only meaningful on the very first day.
         if ( previous is { } prev )
            deltas[day.Date] = count - prev;
         else if ( day.WordCountBaseline is { } baseline && count != baseline )
            deltas[day.Date] = count - baseline;
         // Set regardless of branch, so a first day whose count equals its baseline still becomes
         // the basis for the next day.
         previous = count;
      }

      return deltas;
   }

   /// <summary>Minutes of foreground-active writing per recorded day (truncating the seconds).</summary>
   public IReadOnlyDictionary<DateOnly, int> AllActiveMinutesByDay()
   {
      var minutes = new Dictionary<DateOnly, int>();
      foreach ( var day in _days.Values )
         minutes[day.Date] = day.ActiveSeconds / 60;
      return minutes;
   }

   /// <summary>
   /// The current daily word-count streak: consecutive goal days (the day's net word movement in either
   /// direction reaching <see cref="DailyWordGoal"/> — being below target breaks it) walking back from
   /// <paramref name="today"/>, counting <paramref name="today"/> itself only once its delta has
   /// already reached the goal (an unwritten or below-goal "today" doesn't break yesterday's streak).
   /// 0 with no goal configured.
   /// </summary>
   public int CurrentWordStreak( DateOnly today )
   {
      // A zero or negative goal is treated as no goal, since every day would otherwise trivially
      // qualify.
      if ( DailyWordGoal is not { } goal || goal <= 0 ) return 0;

      var deltas = AllWordCountDeltas();
      var streak = 0;
      var date = today;

      // Today is checked separately so that not yet reaching the goal today adds nothing but
      // doesn't stop the walk back from yesterday.
      if ( deltas.TryGetValue( date, out var todayDelta ) && Math.Abs( todayDelta ) >= goal )
         streak++;
      date = date.AddDays( -1 );
      // Uses the absolute delta, so deleting 600 words meets a 500-word goal just as writing them
      // does; a day missing from the deltas ends the streak.
      while ( deltas.TryGetValue( date, out var delta ) && Math.Abs( delta ) >= goal )
      {
         streak++;
         date = date.AddDays( -1 );
      }

      return streak;
   }

   /// <summary>
   /// The current daily time streak: consecutive days with at least <see cref="DailyTimeGoalMinutes"/>
   /// of active use, walking back from <paramref name="today"/>, which counts only once it has already
   /// reached the goal. 0 with no goal configured.
   /// </summary>
   public int CurrentTimeStreak( DateOnly today )
   {
      if ( DailyTimeGoalMinutes is not { } goalMinutes || goalMinutes <= 0 ) return 0;

      var minutes = AllActiveMinutesByDay();
      var streak = 0;
      var date = today;

      // Same rule as the word streak: an unmet today neither counts nor breaks the run ending
      // yesterday.
      if ( minutes.TryGetValue( date, out var todayMinutes ) && todayMinutes >= goalMinutes )
         streak++;
      date = date.AddDays( -1 );
      // A day with no record or below the goal ends the streak; with 30-minute goal, days of 45,
      // 30, 29 minutes walking back give 2.
      while ( minutes.TryGetValue( date, out var day ) && day >= goalMinutes )
      {
         streak++;
         date = date.AddDays( -1 );
      }

      return streak;
   }

   /// <summary>Restores a day wholesale from the project settings' persisted form.</summary>
   public void Add( DailyUsage day ) => _days[day.Date] = day;

   /// <summary>Clears every recorded day — used when a reloaded settings file has no usage history.</summary>
   public void Clear() => _days.Clear();
}
