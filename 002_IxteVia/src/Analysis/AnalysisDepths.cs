namespace IxteVia.Analysis;

/// <summary>
/// Depths are compared by their integer values, so the enum must stay ordered from Standard upward
/// to Exhaustive.
/// </summary>
public static class AnalysisDepths
{
    /// <summary>How many tokens the analyzer's reply may use, by depth.</summary>
    public static int OutputCeiling(AnalysisDepth depth) => depth switch
    {
        AnalysisDepth.Standard => 4000,
        AnalysisDepth.Deep => 8000,
        _ => 16000
    };

    /// <summary>
    /// The depth to start from: the larger of what the question type requires and what the size of the material calls for, but never
    /// exhaustive.
    /// </summary>
    public static AnalysisDepth Recommend(long inputTokens, AnalysisDepth minimum)
    {
        // Material up to 15,000 tokens starts at Standard; anything larger starts at Deep.
        var bySize = inputTokens switch { <= 15_000 => AnalysisDepth.Standard, _ => AnalysisDepth.Deep };
        var d = (AnalysisDepth)Math.Max((int)bySize, (int)minimum);
        // Exhaustive is never recommended, even when a type's minimum is Exhaustive; it is only
        // suggested separately above 30,000 tokens.
        return d == AnalysisDepth.Exhaustive ? AnalysisDepth.Deep : d;
    }

    /// <summary>Whether the material is large enough to suggest the exhaustive depth.</summary>
    public static bool SuggestExhaustive(long inputTokens) => inputTokens > 30_000;
}
