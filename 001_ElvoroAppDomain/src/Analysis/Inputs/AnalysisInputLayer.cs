namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>Which text layer an analysis input comes from.</summary>
public enum AnalysisInputLayer
{
    /// <summary>The plan layer.</summary>
    Plan,

    /// <summary>The draft layer.</summary>
    Draft,
}
