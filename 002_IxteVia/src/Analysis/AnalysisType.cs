/*
 * Defines the three kinds of analysis as fixed record instances. Each one carries display text, a
 * Framing paragraph telling the analyzer how to fill the reply's JSON fields, labels for the
 * score, and the lowest depth it should run at. The string keys tie the pieces together: For turns
 * a stored key back into an instance, and the formatter picks headings by key. MinDepth fits the
 * minimum parameter of AnalysisDepths.Recommend.
 */
namespace IxteVia.Analysis;

/// <summary>
/// What the analysis is asking for. This is not "how thorough" - that's <see cref="AnalysisDepth"/> - it's whether the answer is a verdict
/// on one answer or a map of agreement and disagreement.
/// </summary>
public sealed record AnalysisType(
    string Key,
    string Name,
    string Description,
    string Framing,
    string ScoreLabel,
    string ScoreCaption,
    AnalysisDepth MinDepth)
{
    /// <summary>
    /// True only for common ground, the one type whose Framing asks for consensus_points; Parse
    /// still reads that field whatever the type.
    /// </summary>
    public bool RequestsPoints => Key == AnalysisTypes.CommonGroundKey;
}

public static class AnalysisTypes
{
    /// <summary>
    /// Keys are compared with ordinal ==, in For and in the formatter's switches, so stored values
    /// must match exactly, including case.
    /// </summary>
    public const string BestAnswerKey = "best_answer";
    public const string CommonGroundKey = "common_ground";
    public const string ClaimsToCheckKey = "claims_to_check";

    /// <summary>
    /// Framing is empty: this type adds no task paragraph, while the other two spell out how each
    /// field should be filled.
    /// </summary>
    public static readonly AnalysisType BestAnswer = new(
        BestAnswerKey,
        "Best answer",
        "Which answer is strongest as written, and where the answers agree and differ.",
        Framing: "",
        ScoreLabel: "Confidence",
        ScoreCaption: "How closely the answers agree with each other. The best answer is the strongest as written — clearest, most complete, best reasoned — not one the judge has verified.",
        MinDepth: AnalysisDepth.Standard);

    /// <summary>
    /// The Framing uses the field names Parse reads, and its kinds (shared, partial, unique,
    /// conflict) and stances (agrees, differs, silent) are the only values Pick accepts there.
    /// MinDepth Deep raises the reply budget in OutputCeiling from 4000 to 8000 tokens, which
    /// leaves room for the point-by-point detail it asks for.
    /// </summary>
    public static readonly AnalysisType CommonGround = new(
        CommonGroundKey,
        "Common ground & differences",
        "Where the answers overlap and where they split, point by point, with what each provider said.",
        Framing:
            "Your task is to map, point by point, where the answers overlap and where they split. Work through every " +
            "substantive point any answer makes — facts, figures, recommendations and caveats — and give each one as an entry in " +
            "consensus_points: state the point; mark it shared (every answer makes it), partial (more than one does, but not all), unique " +
            "(only one does) or conflict (the answers contradict each other); and for every provider, say whether it agrees, differs or is " +
            "silent, giving its own version in a sentence. For a conflict, say what the difference turns on — a fact, an assumption, a " +
            "definition, or how current the information is — and whether what is written clearly supports one side. Count a point as shared " +
            "only when the answers actually say it, not merely when they do not contradict it. Ignore differences of wording, emphasis or " +
            "length. Be thorough in consensus_points: the reader wants the detail. Keep the other fields short: in consensus, sum up the " +
            "common ground in two or three sentences; in unique_insights and conflicts, one line per item. Set confidence_percent to how " +
            "much of what the answers say is shared ground. For best_answer_provider, name the answer that covers the shared ground most " +
            "completely and accurately. On a whole conversation, the common ground is where the assistants stand by the end; in the notes, " +
            "mention points they only came to agree on in later rounds, and any assistant that changed its own position, and whether it " +
            "gave a reason.",
        ScoreLabel: "Agreement",
        ScoreCaption: "How much of what the answers say is shared. 100% means every substantive point is backed by all of them.",
        MinDepth: AnalysisDepth.Deep);

    /// <summary>
    /// The limit of 12 lives only in the Framing text; Parse keeps every conflict string it
    /// receives. Redefining confidence_percent here changes what Score means, which is why
    /// ScoreLabel and ScoreCaption differ for each type.
    /// </summary>
    public static readonly AnalysisType ClaimsToCheck = new(
        ClaimsToCheckKey,
        "Claims to check",
        "The specific claims worth verifying before you rely on them.",
        Framing:
            "Your task is to list the claims a careful reader should verify before relying on these answers. Look for specific, checkable " +
            "statements — figures, doses, dates, limits, names, legal or medical statements — and flag those asserted without support, " +
            "stated by only one answer, contradicted by another answer, or that you believe are wrong or out of date. In conflicts, list the " +
            "claims that most need checking — at most 12, most important first, one or two sentences each: quote or closely paraphrase the " +
            "claim, name the provider, and say why it needs checking. In consensus, briefly list the key claims more than one answer states " +
            "consistently. Keep unique_insights to a few well-supported points only one answer makes. Set confidence_percent to the share of " +
            "the answers' important claims that more than one answer backs up. Name as best_answer_provider the answer with the fewest " +
            "claims to check, even if it is not the most detailed. Never describe a claim as verified or true unless you actually checked " +
            "it. On a whole conversation, include any claim an assistant later contradicted. Keep the whole reply concise: the reader wants " +
            "a checklist, not an essay.",
        ScoreLabel: "Corroboration",
        ScoreCaption: "The share of important claims that more than one answer backs up. Answers can share a mistake, and unless your judge searches the web, nothing here was checked against sources.",
        MinDepth: AnalysisDepth.Standard);

    /// <summary>
    /// For searches this list in order and takes the first key that matches.
    /// </summary>
    public static readonly IReadOnlyList<AnalysisType> All = [BestAnswer, CommonGround, ClaimsToCheck];

    /// <summary>
    /// An unknown, stale or null key falls back to BestAnswer instead of failing; For("summary")
    /// returns BestAnswer.
    /// </summary>
    public static AnalysisType For(string key) => All.FirstOrDefault(t => t.Key == key) ?? BestAnswer;
}
