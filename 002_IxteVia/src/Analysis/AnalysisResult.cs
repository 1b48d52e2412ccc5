
namespace IxteVia.Analysis;

/// <summary>
/// One completed (or failed) analysis.
/// </summary>
public sealed record AnalysisResult(
    string          Id,
    DateTime        At,
    AnalysisRequest Request,
    string          Judge,
    bool            JudgeTookPart,
    bool            NamesHidden,
    AnalysisSnapshot Snapshot,
    AnalysisVerdict? Verdict,
    TokenUsage      Usage,
    string?         RerunOf = null)
{
    /// <summary>
    /// True when both results have a best answer and those answers differ,
    /// ignoring case and surrounding whitespace.
    /// </summary>
    public bool DisagreesWith(AnalysisResult other) =>
        Verdict is { BestAnswer.Length: > 0 } a &&
        other.Verdict is { BestAnswer.Length: > 0 } b &&
        !string.Equals(a.BestAnswer.Trim(), b.BestAnswer.Trim(), StringComparison.OrdinalIgnoreCase);
}
