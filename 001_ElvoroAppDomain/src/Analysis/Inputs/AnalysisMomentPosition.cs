using System;

namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>
/// A specific point in a normalized analysis timeline, combining a layer and ordinal.
/// </summary>
/// <param name="Layer">The foundational story layer for this moment.</param>
/// <param name="Ordinal">The ordinal position in the normalized timeline.</param>
internal readonly record struct AnalysisMomentPosition(AnalysisInputLayer Layer, int Ordinal);
