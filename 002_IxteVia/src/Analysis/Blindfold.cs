using System.Text.RegularExpressions;

namespace IxteVia.Analysis;

/// <summary>
/// Takes which assistant produced which answer off the table before the analyser sees anything.
/// </summary>
/// <remarks>
/// <para>
/// A model that knows a particular label is behind an answer will weight it differently, favourably
/// or otherwise, and nothing it says afterwards can be taken as evidence about the answers themselves.
/// The answers therefore arrive under neutral labels, and the provider names are restored afterwards.
/// </para>
/// <para>
/// The order the answers arrive in is shuffled as well as the labels they carry. Order alone is worth
/// hiding: a position effect of any kind is a cue, whichever way it points.
/// </para>
/// <para>
/// Because labels appear in the model's prose - the summary, the point-by-point account, the
/// disagreements - the prose is rewritten on the way back as well as the structured fields, and a
/// label that is unmappable is left untouched rather than guessed at.
/// </para>
/// </remarks>
public static class Blindfold
{
    /// <summary>Tells the model that the answers it is shown are anonymised.</summary>
    /// <remarks>
    /// The prompt names what is being withheld and what to do if the model believes it can tell who
    /// wrote an answer anyway.
    /// </remarks>
    public const string PromptNotice =
        "The answers below are anonymised. Each one is identified only by a neutral label such as "
        + "\"Answer A\". The labels are assigned at random for this comparison, and the order the "
        + "answers appear in is randomised too, so neither the label nor the position tells you "
        + "anything about which assistant wrote which answer. Wherever you name an answer - in any "
        + "field, including inside your prose - use its label exactly as given. Do not speculate "
        + "about which assistant produced which answer, and do not mention such a guess even if you "
        + "believe you can tell. Judge only what is written.";

    /// <summary>
    /// Labels are assigned by slot after the shuffle: slot 0 is always "Answer A".
    /// </summary>
    private static readonly string[] Labels = Enumerable.Range(0, 26)
        .Select(static i => $"Answer {(char)('A' + i)}").ToArray();

    /// <summary>
    /// Relabels <paramref name="answers"/> and shuffles their order, returning the neutral working set
    /// and the map back.
    /// </summary>
    public static Mapping Apply(IReadOnlyList<AnalysisAnswer> answers, Random? random = null)
    {
        // Only 26 labels exist (Answer A to Answer Z), so a 27th answer could not be given a label
        // and the set is passed through unchanged.
        if (answers is null || answers.Count == 0 || answers.Count > Labels.Length)
        {
            return Mapping.Inactive;
        }
        // Blank provider names, or names that differ only by case, cannot be told apart on the way
        // back, so the answers are left as they are.
        if (answers.Any(a => string.IsNullOrWhiteSpace(a.Provider))
            || answers.Select(static a => a.Provider.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != answers.Count)
        {
            return Mapping.Inactive;
        }
        // A seeded Random can be passed in for repeatable orderings; otherwise the shared instance
        // is used.
        var rng = random ?? Random.Shared;

        // Shuffle by index, then relabel: the label a slot receives says nothing about which provider
        // it is, and the slot an answer arrives in says nothing about which one wrote it.
        var order = Enumerable.Range(0, answers.Count).ToArray();
        // Fisher-Yates: each index swaps with a uniformly chosen position at or below it, so every
        // order is equally likely. Using rng.Next(order.Length) instead would bias the result.
        for (int i = order.Length - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }

        var relabelled = new List<AnalysisAnswer>(answers.Count);
        // The lookup ignores case so that a model writing "answer b" still maps back to the same
        // provider.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int slot = 0; slot < order.Length; slot++)
        {
            var source = answers[order[slot]];
            string label = Labels[slot];
            // The name is stored trimmed; the duplicate check above compares trimmed names, so the
            // stored keys and values line up with it.
            names[label] = source.Provider.Trim();
            // The copy made by "with" carries the label, and the caller's list keeps the real
            // names.
            relabelled.Add(source with { Provider = label });
        }

        return new Mapping { IsActive = true, Answers = relabelled, Providers = names };
    }

    /// <summary>
    /// Restores the provider names that Apply withheld, in the structured fields and in the prose the
    /// model wrote around them.
    /// </summary>
    /// <remarks>
    /// Structured fields are translated exactly: a label that is not one of this round's is left as it
    /// was. In the prose the name is restored where the label stands alone, and nowhere it forms part
    /// of a larger word.
    /// </remarks>
    public static void Reveal(AnalysisVerdict verdict, Mapping mapping)
    {
        // An inactive mapping means the model saw the real names, so there is nothing to restore.
        if (verdict is null || mapping is null || !mapping.IsActive || mapping.Providers.Count == 0)
        {
            return;
        }

        verdict.BestAnswer = Name(verdict.BestAnswer, mapping);

        foreach (var unique in verdict.UniqueInsights)
        {
            unique.Provider = Name(unique.Provider, mapping);
            unique.Insight = Prose(unique.Insight, mapping);
        }

        foreach (var point in verdict.Points)
        {
            point.Point = Prose(point.Point, mapping);
            point.TurnsOn = Prose(point.TurnsOn, mapping);
            foreach (var stance in point.Stances)
            {
                stance.Provider = Name(stance.Provider, mapping);
                stance.Note = Prose(stance.Note, mapping);
            }
        }

        verdict.Consensus = Prose(verdict.Consensus, mapping);
        verdict.ScoreRationale = Prose(verdict.ScoreRationale, mapping);
        verdict.BestAnswerRationale = Prose(verdict.BestAnswerRationale, mapping);
        verdict.Detail = Prose(verdict.Detail, mapping);
        for (int i = 0; i < verdict.Conflicts.Count; i++)
        {
            verdict.Conflicts[i] = Prose(verdict.Conflicts[i], mapping);
        }
    }

    private static string? Name(string? value, Mapping mapping)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        // A value that is not one of this round's labels comes back exactly as it arrived,
        // untrimmed.
        return mapping.Providers.TryGetValue(value.Trim(), out string? name) ? name : value;
    }

    private static string? Prose(string? text, Mapping mapping)
    {
        // Null, empty and whitespace text is returned unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        // Longer labels first, so a longer label is never mistaken for a shorter one followed by more.
        foreach (var pair in mapping.Providers.OrderByDescending(static p => p.Key.Length))
        {
            // The \b anchors keep "Answer A" from matching inside "Answer AB" or a longer word;
            // case is ignored because the model may change it, but not in the label's letter, so
            // the plain phrase "answer a" is left as written.
            string pattern = @"\b" + Regex.Escape(pair.Key[..^1]) + "(?-i:" + Regex.Escape(pair.Key[^1..]) + @")\b";
            // The value goes in as a replacement string, where $ is syntax. A provider name should not
            // be able to produce that.
            string replacement = pair.Value.Replace("$", "$$");
            // Replacements run one label after another, so a provider name that itself reads like
            // a later label would be rewritten again.
            text = Regex.Replace(text, pattern, replacement, RegexOptions.IgnoreCase);
        }
        return text;
    }

    /// <summary>The result of <see cref="Apply"/>: a neutral working set plus how to undo it.</summary>
    public sealed class Mapping
    {
        /// <summary>False when the answers could not be relabelled.</summary>
        public bool IsActive { get; init; }

        /// <summary>The relabelled, reordered answers - the only copy the model is shown.</summary>
        public IReadOnlyList<AnalysisAnswer> Answers { get; init; } = [];

        /// <summary>Label -> provider.</summary>
        public IReadOnlyDictionary<string, string> Providers { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Shared by every failed Apply; it has no answers and an empty map.
        /// </summary>
        public static readonly Mapping Inactive = new();
    }
}
