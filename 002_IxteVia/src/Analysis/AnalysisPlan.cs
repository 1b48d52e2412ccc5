namespace IxteVia.Analysis;

/// <summary>
/// Everything determinable without a model call, for the confirmation gate.
/// </summary>
public sealed record AnalysisPlan(
    AnalysisSnapshot Snapshot,
    string Judge,
    bool JudgeTookPart,
    AnalysisDepth Depth,
    AnalysisDepth Recommended,
    long EstimatedInputTokens,
    int OutputCeiling,
    bool CeilingEnforced,
    bool SuggestExhaustive,
    decimal? EstimatedCostUsd);

/// <summary>
/// An analysis run that was cut short.
/// </summary>
public sealed class AnalysisCutShortException : AgentException
{
    /// <summary>
    /// Passes null as the inner exception, so a cut-short run carries only the message; Deeper
    /// stays null when no deeper depth exists to offer.
    /// </summary>
    public AnalysisCutShortException(string message, AnalysisDepth? deeper)
        : base(message, null) => Deeper = deeper;

    /// <summary>The deeper depth to suggest, or null if there is none.</summary>
    public AnalysisDepth? Deeper { get; }
}
