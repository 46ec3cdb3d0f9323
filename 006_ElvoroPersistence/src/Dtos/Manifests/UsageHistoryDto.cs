/*
 * Usage history holding a start time, an optional last-update time, optional daily goals and one
 * DailyUsageDto per date. Each daily entry stores active seconds, counts of stage transitions,
 * nullable stage totals and word count figures.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class UsageHistoryDto
{
    public DateTimeOffset StartedAt { get; init; }

    // Written only when set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTimeOffset LastUpdatedAt { get; init; }

    public List<DailyUsageDto> Entries { get; init; } = new();

    public int? DailyWordGoal { get; init; }
    public int? DailyTimeGoalMinutes { get; init; }
}

public sealed class DailyUsageDto
{
    public DateOnly Date { get; init; }
    /// <summary>
    /// Whole seconds, so 25 minutes of activity is stored as 1500.
    /// </summary>
    public int ActiveSeconds { get; init; }
    public int OutlineToDraft { get; init; }
    public int DraftToRevised { get; init; }
    public int RevisedToDone { get; init; }
    public int OtherTransitions { get; init; }

    /// <summary>
    /// Nullable counts, where null means no value was recorded and 0 is a recorded zero.
    /// </summary>
    public int? WarningCount { get; init; }
    public int? OutlineCount { get; init; }
    public int? DraftCount { get; init; }
    public int? RevisedCount { get; init; }
    public int? DoneCount { get; init; }

    /// <summary>
    /// Left out of the output when null, while WordCount has no such attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? WordCountBaseline { get; init; }

    public int? WordCount { get; init; }
}
