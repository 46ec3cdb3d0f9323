namespace Elvoro.AppDomain.Usage;

/// <summary>
/// One day of the <see cref="UsageHistory"/> ledger: active writing time, forward status moves, and
/// the counts measured at the close of the day. The nullable counts tell "not recorded" (null) apart
/// from a recorded zero.
/// </summary>
public sealed class DailyUsage
{
   public DailyUsage( DateOnly date )
   {
      Date = date;
   }

   public DateOnly Date { get; }

   /// <summary>Seconds of active writing time.</summary>
   public int ActiveSeconds { get; set; }

   public int OutlineToDraft { get; set; }
   public int DraftToRevised { get; set; }
   public int RevisedToDone { get; set; }

   /// <summary>Forward moves that skip a step, such as Outline to Done.</summary>
   public int OtherTransitions { get; set; }

   public int? WarningCount { get; set; }

   public int? OutlineCount { get; set; }
   public int? DraftCount { get; set; }
   public int? RevisedCount { get; set; }
   public int? DoneCount { get; set; }

   /// <summary>The manuscript's total the first time a count was recorded; only the first day has one.</summary>
   public int? WordCountBaseline { get; set; }

   public int? WordCount { get; set; }

   /// <summary>Every forward status move of the day.</summary>
   public int TotalPromotions => OutlineToDraft + DraftToRevised + RevisedToDone + OtherTransitions;

   /// <summary>Whether the day's status counts were recorded.</summary>
   public bool HasStatusSnapshot =>
      OutlineCount is not null || DraftCount is not null || RevisedCount is not null || DoneCount is not null;

   /// <summary>True when nothing at all was recorded for the day.</summary>
   public bool IsEmpty =>
      ActiveSeconds == 0
      && TotalPromotions == 0
      && WarningCount is null
      && !HasStatusSnapshot
      && WordCountBaseline is null
      && WordCount is null;
}
