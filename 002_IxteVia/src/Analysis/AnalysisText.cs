/*
 * Builds one plain-text report from an AnalysisResult. The report opens with who analyzed what and
 * when, then the caveats about hidden names, the judge's own part and answers seeing each other.
 * The verdict sections follow, each printed only when it has content and followed by a blank line,
 * and token usage comes last. Headings switch on the analysis type's key, so the same verdict
 * fields read as a checklist for claims-to-check. Disagreement joins two Format outputs, newest
 * first.
 */
namespace IxteVia.Analysis;

/// <summary>An analysis as plain text.</summary>
public static class AnalysisText
{
    /// <summary>Everything an analysis found, as one plain-text report.</summary>
    public static string Format(AnalysisResult r)
    {
        var v = r.Verdict;
        var type = r.Request.Type;
        var sb = new System.Text.StringBuilder();

        // A non-null RerunOf marks the run as a rerun; day and month names come from the current
        // culture.
        sb.AppendLine($"{type.Name}, analyzed by {r.Judge} on {r.At:ddd MMM d, h:mm tt}{(r.RerunOf == null ? "" : " (a rerun)")}");
        // Scope chooses the count shown: the first prompt cut to 120 characters for opening
        // answers, prompts and answers for the whole discussion, and selected source ids
        // otherwise; the plural "s" is dropped only at exactly 1.
        sb.AppendLine(r.Request.Scope switch
        {
            AnalysisScope.OpeningAnswers => $"Read: the opening answers ({r.Snapshot.Answers.Count}) to \"{Short(r.Snapshot.Prompts.FirstOrDefault() ?? "", 120)}\"",
            AnalysisScope.WholeDiscussion => $"Read: the whole discussion ({r.Snapshot.Prompts.Count} question{(r.Snapshot.Prompts.Count == 1 ? "" : "s")}, {r.Snapshot.Answers.Count} AIs)",
            _ => $"Read: {r.Snapshot.SourceIds.Count} selected message{(r.Snapshot.SourceIds.Count == 1 ? "" : "s")}"
        });
        sb.AppendLine(r.NamesHidden
            ? "The analyzer saw the answers without names (Answer A, B…); the names are put back here."
            : "The analyzer saw who wrote each answer.");
        if (r.JudgeTookPart) sb.AppendLine($"Note: {r.Judge} also answered in what it analyzed, so it analyzed its own answers too. Hidden names reduce that, but can't remove it.");
        if (r.Snapshot.AnswersSawEachOther) sb.AppendLine("Note: the AIs could see each other's answers, so agreement can be one persuading another, not separate support.");

        sb.AppendLine();
        // An empty BestAnswer prints "none named", so the label never dangles.
        sb.AppendLine(v.BestAnswer.Length > 0 ? BestLabel(type) + ": " + v.BestAnswer : BestLabel(type) + ": none named");
        if (v.BestAnswerRationale.Length > 0) sb.AppendLine(Indent(v.BestAnswerRationale));

        sb.AppendLine();
        if (v.Consensus.Length > 0)
        {
            // For claims-to-check the consensus field holds claims several answers state
            // consistently, hence the different heading.
            sb.AppendLine(type.Key == AnalysisTypes.ClaimsToCheckKey ? "Claims more than one AI states:" : "Common ground:");
            sb.AppendLine(Indent(v.Consensus));
            sb.AppendLine();
        }

        if (v.Points.Count > 0)
        {
            sb.AppendLine("Point by point:");
            foreach (var p in v.Points)
            {
                sb.AppendLine($"  • [{Kind(p.Kind)}] {p.Point}");
                if (p.TurnsOn.Length > 0) sb.AppendLine($"      Turns on: {p.TurnsOn}");
                // Parse limits stances to agrees, differs or silent; the silent providers are
                // gathered onto one "Silent:" line below instead of one line each.
                foreach (var s in p.Stances.Where(s => s.Stance != "silent"))
                    sb.AppendLine($"      {s.Provider} {s.Stance}{(s.Note.Length > 0 ? ": " + s.Note : "")}");
                var silent = p.Stances.Where(s => s.Stance == "silent").Select(s => s.Provider).ToList();
                if (silent.Count > 0) sb.AppendLine($"      Silent: {string.Join(", ", silent)}");
            }
            sb.AppendLine();
        }

        if (v.Conflicts.Count > 0)
        {
            // For claims-to-check, conflicts carries the list of claims worth verifying.
            sb.AppendLine(type.Key == AnalysisTypes.ClaimsToCheckKey ? "Claims to check:" : "Where they disagree:");
            foreach (var c in v.Conflicts) sb.AppendLine($"  • {c}");
            sb.AppendLine();
        }

        if (v.UniqueInsights.Count > 0)
        {
            sb.AppendLine("Only one of them said:");
            foreach (var u in v.UniqueInsights) sb.AppendLine($"  • {u.Provider}: {u.Insight}");
            sb.AppendLine();
        }

        if (v.Detail.Length > 0) { sb.AppendLine(v.Detail); sb.AppendLine(); }

        // A null Usage means nothing was reported; a null Input or Output still prints as "?"
        // through Num, and a cost such as 0.01234 shows as "$0.0123".
        sb.AppendLine(r.Usage is not { } usage ? "Used: not reported by the analyzer's tool"
            : $"Used: {Num(usage.Input)} tokens in, {Num(usage.Output)} out" +
              (usage.CostUsd is { } cost ? $", ${cost:0.####} at list price (a subscription isn't charged this)" : ""));
        // TrimEnd drops the blank line left after the last section.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Two runs over the same messages that picked different best answers, both shown.</summary>
    public static string Disagreement(AnalysisResult earlier, AnalysisResult later) =>
        $"These two runs read the same messages but picked different best answers ({earlier.Verdict.BestAnswer} and {later.Verdict.BestAnswer}). " +
        "An analyzer's verdict isn't fixed: DalneVia's tests found an analyzer disagreeing with itself about one time in three. Both are shown." +
        Environment.NewLine + Environment.NewLine + "— This run —" + Environment.NewLine + Format(later) +
        Environment.NewLine + Environment.NewLine + "— The earlier run —" + Environment.NewLine + Format(earlier);

    /// <summary>
    /// Only the label changes with the type; the provider name after it is printed as given.
    /// </summary>
    private static string BestLabel(AnalysisType t) => t.Key switch
    {
        AnalysisTypes.CommonGroundKey => "Covers the shared ground best",
        AnalysisTypes.ClaimsToCheckKey => "Fewest claims to check",
        _ => "Best answer"
    };

    /// <summary>
    /// Parse only ever yields these four kinds, but any other text passes through unchanged.
    /// </summary>
    private static string Kind(string kind) => kind switch
    {
        "shared" => "Shared",
        "partial" => "Some",
        "unique" => "One only",
        "conflict" => "Disagree",
        _ => kind
    };

    /// <summary>
    /// CRLF is folded to LF first, so each break becomes exactly one platform newline plus two
    /// spaces; "a\r\nb" gives "  a", newline, "  b".
    /// </summary>
    private static string Indent(string text) => "  " + text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "  ");
    /// <summary>
    /// N0 groups thousands by culture, for example 12345 becomes "12,345" in en-US.
    /// </summary>
    private static string Num(long? n) => n?.ToString("N0") ?? "?";

    private static string Short(string text, int max)
    {
        var t = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces so the quote stays on one line; a 130-character prompt keeps
        // its first 120 characters plus "…".
        return t.Length > max ? t[..max] + "…" : t;
    }
}
