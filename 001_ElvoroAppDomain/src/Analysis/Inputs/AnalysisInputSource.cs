using System;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Analysis.Inputs;
/// <summary>
/// The object that produced the current tag/value tuple for a timeline moment.
/// </summary>
public abstract record AnalysisInputSource;

/// <summary>
/// A planned beat that referenced the scene being analyzed.
/// </summary>
public sealed record PlanBeatSource(BeatId Id) : AnalysisInputSource;

/// <summary>
/// A planned shift that referenced the scene being analyzed.
/// </summary>
public sealed record PlanShiftSource(ShiftId Id) : AnalysisInputSource;

/// <summary>
/// A draft annotation that referenced the scene being analyzed.
/// </summary>
public sealed record 
    DraftAnnotationSource(AnnotationId Id) : AnalysisInputSource;
