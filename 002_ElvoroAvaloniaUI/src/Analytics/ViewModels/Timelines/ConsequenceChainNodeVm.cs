using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;

/// <summary>
/// One consequence in the consequence-chain graph: the outcome kind (name and colour), the subject
/// tags it names, and the scene it is grounded in, which its peek command opens.
/// </summary>
public sealed class ConsequenceChainNodeVm
{
    /// <summary>
    /// GraphId is new for each instance, like the scene groups, so it changes on every rebuild.
    /// Without an outcome the node falls back to a neutral colour and a generic kind name.
    /// </summary>
    public ConsequenceChainNodeVm(
        Outcome? outcome,
        IReadOnlyList<BaseTag> subjects,
        bool isConnectorSourced,
        string? sceneTitle,
        string? connectReason,
        Guid? sceneId,
        Action<SceneId> openScenePeek,
        bool isComparisonDifference)
    {
        ArgumentNullException.ThrowIfNull(subjects);
        GraphId = Guid.NewGuid();
        KindName = outcome?.Name ?? "Consequence";
        KindColorHex = outcome?.ColorHex ?? Outcome.FallbackColorHex;
        Subjects = subjects.ToArray();
        IsConnectorSourced = isConnectorSourced;
        SceneTitle = sceneTitle ?? string.Empty;
        ConnectReason = connectReason ?? string.Empty;
        SceneId = sceneId is { } id ? new SceneId(id) : null;
        IsComparisonDifference = isComparisonDifference;
        OpenPeekCommand = new RelayCommand(
            () =>
            {
                if (SceneId is { } target) openScenePeek(target);
            },
            () => CanOpenPeek);
    }

    public Guid GraphId { get; }
    public string KindName { get; }
    public string KindColorHex { get; }
    public IReadOnlyList<BaseTag> Subjects { get; }
    public bool HasSubjects => Subjects.Count > 0;
    public bool IsConnectorSourced { get; }
    public string SceneTitle { get; }
    public string ConnectReason { get; }
    public SceneId? SceneId { get; }

    /// <summary>True when at least one other ending lacks this consequence.</summary>
    public bool IsComparisonDifference { get; }

    /// <summary>Only a node grounded in a scene has something to open.</summary>
    public bool CanOpenPeek => SceneId is not null;

    public RelayCommand OpenPeekCommand { get; }

    /// <summary>
    /// Kind and subjects on the first line, then where the consequence comes from: the grounding
    /// scene, the connector's reason, and whether the endings differ on it.
    /// </summary>
    public string TooltipText
    {
        get
        {
            var lines = new List<string>
            {
                HasSubjects ? $"{KindName}: {string.Join(", ", Subjects.Select(subject => subject.Name))}" : KindName,
            };
            if (!string.IsNullOrWhiteSpace(SceneTitle)) lines.Add($"Scene: {SceneTitle}");
            if (IsConnectorSourced && !string.IsNullOrWhiteSpace(ConnectReason)) lines.Add($"Connector: {ConnectReason}");
            if (IsComparisonDifference) lines.Add("Not in every ending");
            return string.Join(Environment.NewLine, lines);
        }
    }
}
