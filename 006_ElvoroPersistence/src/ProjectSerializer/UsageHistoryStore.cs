/*
 * Turns a project's usage history into canonical JSON and back. SerializeCanonical copies the
 * goals, the start time and each day into UsageHistoryDto and writes it with
 * CanonicalJson.Options. LoadCanonical reads that same shape with those options and rebuilds the
 * project's live UsageHistory in place. ToDto and FromDto copy the same day fields in opposite
 * directions, so a new field must be added to both to survive a round trip.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Usage;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.ProjectSerializer;

internal static class UsageHistoryStore
{
    internal static string SerializeCanonical(ProjectManager project)
    {
        UsageHistory usage = project.UsageHistory;
        // LastUpdatedAt is always written as its default, so the output carries no timestamp, and
        // LoadCanonical never reads it back; days keep the order of usage.Days.
        UsageHistoryDto dto = new()
        {
            StartedAt = usage.StartedAt,
            LastUpdatedAt = default,
            DailyWordGoal = usage.DailyWordGoal,
            DailyTimeGoalMinutes = usage.DailyTimeGoalMinutes,
            Entries = usage.Days.Select(ToDto).ToList(),
        };
        return System.Text.Json.JsonSerializer.Serialize(dto, CanonicalJson.Options);
    }

    internal static void LoadCanonical(ProjectManager project, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Deserializing before Clear means malformed JSON, or a JSON null, throws while the
        // existing history is still intact.
        UsageHistoryDto dto = System.Text.Json.JsonSerializer.Deserialize<UsageHistoryDto>(payload, CanonicalJson.Options)
            ?? throw new PersistenceException("Usage-history record is JSON null.", "load SQLite records");
        // Clear makes loaded entries replace the old ones instead of appending; a throw from
        // FromDto or Add leaves the history partly filled.
        UsageHistory usage = project.UsageHistory; usage.Clear();
        usage.StartedAt = dto.StartedAt;
        usage.DailyWordGoal = dto.DailyWordGoal;
        usage.DailyTimeGoalMinutes = dto.DailyTimeGoalMinutes;
        foreach (DailyUsageDto entry in dto.Entries) usage.Add(FromDto(entry));
    }

    private static DailyUsageDto ToDto(DailyUsage day) => new()
    {
        Date = day.Date,
        ActiveSeconds = day.ActiveSeconds,
        OutlineToDraft = day.OutlineToDraft,
        DraftToRevised = day.DraftToRevised,
        RevisedToDone = day.RevisedToDone,
        OtherTransitions = day.OtherTransitions,
        WarningCount = day.WarningCount,
        OutlineCount = day.OutlineCount,
        DraftCount = day.DraftCount,
        RevisedCount = day.RevisedCount,
        DoneCount = day.DoneCount,
        WordCountBaseline = day.WordCountBaseline,
        WordCount = day.WordCount,
    };

    /// <summary>
    /// Date is passed to the constructor, and the counters are set after it.
    /// </summary>
    private static DailyUsage FromDto(DailyUsageDto dto) => new(dto.Date)
    {
        ActiveSeconds = dto.ActiveSeconds,
        OutlineToDraft = dto.OutlineToDraft,
        DraftToRevised = dto.DraftToRevised,
        RevisedToDone = dto.RevisedToDone,
        OtherTransitions = dto.OtherTransitions,
        WarningCount = dto.WarningCount,
        OutlineCount = dto.OutlineCount,
        DraftCount = dto.DraftCount,
        RevisedCount = dto.RevisedCount,
        DoneCount = dto.DoneCount,
        WordCountBaseline = dto.WordCountBaseline,
        WordCount = dto.WordCount
    };
}
