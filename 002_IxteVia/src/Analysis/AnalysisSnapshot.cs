namespace IxteVia.Analysis;

/// <summary>
/// What the pooled work actually saw: the prompts, the answers and the speakers.
/// </summary>
public sealed record AnalysisSnapshot(
    AnalysisScope      Scope,
    IReadOnlyList<string>   SourceIds,
    IReadOnlyList<string>   Prompts,
    IReadOnlyList<AnalysisAnswer> Answers,
    IReadOnlyList<string>   Speakers,
    bool                    AnswersSawEachOther)
{
    /// <summary>
    /// Rough estimate of four characters per token, summed in long so large answers cannot
    /// overflow. For example, 1,000 prompt characters and 3,000 answer characters give 1,000
    /// tokens.
    /// </summary>
    public long EstimatedTokens =>
        (Prompts.Sum(p => (long)p.Length) +
        Answers.Sum(a => (long)a.Text.Length)) / 4;
}
