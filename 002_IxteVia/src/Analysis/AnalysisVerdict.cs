/*
 * Turns the analyzer's free-text reply into a typed verdict. ExtractJson strips code fences and
 * cuts out the first balanced object, and JsonDocument parses it. Each field is then read
 * leniently through Str and Pick, so missing or wrongly typed values become empty strings or
 * fallbacks rather than errors. Reading fails only when no object is found, the object never
 * closes, or the JSON is invalid. Each of those throws FormatException with up to 400 characters
 * of the reply attached.
 */
using System.Text.Json;

namespace IxteVia.Analysis;

/// <summary>One row of a common-ground analysis: a point the answers make, and where each stands on it.</summary>
public sealed class ConsensusPoint
{
    public string Point { get; set; } = "";

    /// <summary>
    /// After Parse, always one of shared, partial, unique or conflict.
    /// </summary>
    public string Kind { get; set; } = "";

    public string TurnsOn { get; set; } = "";

    public List<PointStance> Stances { get; set; } = [];
}

public sealed class PointStance
{
    public string Provider { get; set; } = "";

    /// <summary>
    /// After Parse, always one of agrees, differs or silent.
    /// </summary>
    public string Stance { get; set; } = "";

    public string Note { get; set; } = "";
}

public sealed class UniqueInsight
{
    public string Provider { get; set; } = "";
    public string Insight { get; set; } = "";
}

public sealed class AnalysisVerdict
{
    public string Consensus { get; set; } = "";
    public List<UniqueInsight> UniqueInsights { get; set; } = [];
    public List<string> Conflicts { get; set; } = [];
    /// <summary>
    /// Held within 0..100; 0 also stands for a missing or non-integer confidence_percent.
    /// </summary>
    public int Score { get; set; }
    public string ScoreRationale { get; set; } = "";
    public string BestAnswer { get; set; } = "";
    public string BestAnswerRationale { get; set; } = "";
    public string Detail { get; set; } = "";

    public List<ConsensusPoint> Points { get; set; } = [];

    /// <summary>The reply, read. A FormatException explains what the analyzer wrote instead, so the analysis can show it.</summary>
    public static AnalysisVerdict Parse(string raw)
    {
        var json = ExtractJson(raw);

        JsonDocument doc;
        try
        {
            // ExtractJson has already found a balanced object, but its contents can still be
            // invalid JSON, such as a trailing comma.
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            // Rewrapping means every reading failure reaches callers as FormatException carrying
            // the reply text, with the JsonException kept as the inner exception.
            throw new FormatException(Failure(e.Message, raw), e);
        }

        // Everything is copied out as strings and ints before the document is disposed, so the
        // verdict does not depend on it afterwards.
        using (doc)
        {
            var root = doc.RootElement;
            // confidence_percent must be a JSON integer: 85.5 gives 0, 150 clamps to 100 and -5 to
            // 0.
            var v = new AnalysisVerdict
            {
                Consensus = Str(root, "consensus"),
                Score = root.TryGetProperty("confidence_percent", out var s) && s.TryGetInt32(out var n) ? Math.Clamp(n, 0, 100) : 0,
                ScoreRationale = Str(root, "confidence_rationale"),
                BestAnswer = Str(root, "best_answer_provider"),
                BestAnswerRationale = Str(root, "best_answer_rationale"),
                Detail = Str(root, "detail")
            };

            // Entries that are not strings, and empty strings, are skipped; a conflicts value that
            // is not an array leaves the list empty.
            if (root.TryGetProperty("conflicts", out var conflicts) && conflicts.ValueKind == JsonValueKind.Array)
                foreach (var c in conflicts.EnumerateArray())
                    if (c.ValueKind == JsonValueKind.String) { var text = c.GetString(); if (!string.IsNullOrEmpty(text)) v.Conflicts.Add(text); }

            if (root.TryGetProperty("unique_insights", out var unique) && unique.ValueKind == JsonValueKind.Array)
                foreach (var u in unique.EnumerateArray())
                {
                    var provider = Str(u, "provider");
                    var insight = Str(u, "insight");
                    // An insight is kept only when both provider and text are present.
                    if (provider.Length > 0 && insight.Length > 0) v.UniqueInsights.Add(new UniqueInsight { Provider = provider, Insight = insight });
                }

            if (root.TryGetProperty("consensus_points", out var points) && points.ValueKind == JsonValueKind.Array)
                foreach (var p in points.EnumerateArray())
                {
                    var point = Str(p, "point");
                    // A point with no text is dropped whole, even if it lists stances.
                    if (point.Length == 0) continue;

                    // A kind that is missing or unknown becomes "partial": "Agreed" maps to
                    // partial, " Shared " to shared.
                    var cp = new ConsensusPoint
                    {
                        Point = point,
                        Kind = Pick(Str(p, "kind"), "partial", "shared", "partial", "unique", "conflict"),
                        TurnsOn = Str(p, "turns_on")
                    };

                    if (p.TryGetProperty("providers", out var stances) && stances.ValueKind == JsonValueKind.Array)
                        foreach (var stance in stances.EnumerateArray())
                        {
                            var provider = Str(stance, "provider");
                            // Stances without a provider are dropped; an unrecognised stance
                            // counts as silent.
                            if (provider.Length == 0) continue;
                            cp.Stances.Add(new PointStance
                            {
                                Provider = provider,
                                Stance = Pick(Str(stance, "stance"), "silent", "agrees", "differs", "silent"),
                                Note = Str(stance, "note")
                            });
                        }

                    v.Points.Add(cp);
                }

            return v;
        }
    }

    /// <summary>
    /// Trims and lowercases before the membership test, so case and spacing variants pass; the
    /// result is always an allowed value or the fallback. At the kind call site "partial" appears
    /// twice, first as the fallback and then as an allowed value.
    /// </summary>
    private static string Pick(string? value, string fallback, params string[] allowed)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        return allowed.Contains(v) ? v : fallback;
    }

    // An element that isn't an object, such as an insight written as a bare string, has no
    // properties, so it reads as empty and is dropped like any entry missing its text.
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Finds the one JSON object in a reply, and reads nothing past it.
    ///
    /// Strips code fences first. Takes the first "{" and then counts braces, so an object cut off mid-way fails here with something the
    /// user can act on, and prose after the object is ignored.
    /// </summary>
    private static string ExtractJson(string raw)
    {
        // A null reply becomes empty, finds no "{" and fails with the no-object message.
        var text = StripCodeFences(raw ?? "");
        // Prose before the object is skipped, so "Here it is: {...}" still parses.
        var start = text.IndexOf('{');
        if (start < 0) throw new FormatException(Failure("the reply contained no JSON object at all", raw));

        var depth = 0;
        var inString = false;
        var escaped = false;
        // Counts nesting from the first brace: in {"a":{"b":1}} trailing text, depth returns to 0
        // at the second "}" and the rest is ignored.
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                // A string's contents can hold braces ("an item about {x}"), which must not count.
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                // Escapes matter only inside strings, so a quote outside one always opens a
                // string.
                case '"': inString = true; break;
                case '{': depth++; break;
                case '}':
                    depth--;
                    // The slice runs from the first "{" through the brace that closes it,
                    // inclusive.
                    if (depth == 0) return text[start..(i + 1)];
                    break;
            }
        }

        // Reached when the text ends with depth still above zero.
        throw new FormatException(Failure("the JSON object was never closed - the reply was probably cut short", raw));
    }

    private static string StripCodeFences(string text)
    {
        var t = text.Trim();
        // Only a reply that starts with a fence is changed; fences in the middle are left to the
        // brace scan.
        if (!t.StartsWith("```", StringComparison.Ordinal)) return t;
        var firstNewline = t.IndexOf('\n');
        if (firstNewline < 0) return t;
        // The whole opening line is dropped, including a language tag such as json.
        var inner = t[(firstNewline + 1)..];
        // Cutting at the last fence keeps any earlier fences inside the content:
        // "```json\n{...}\n```" yields "{...}".
        var lastFence = inner.LastIndexOf("```", StringComparison.Ordinal);
        return (lastFence >= 0 ? inner[..lastFence] : inner).Trim();
    }

    private static string Failure(string reason, string raw)
    {
        var shown = (raw ?? "").Trim();
        // Long replies are cut to 400 characters plus "..." to keep the message readable.
        if (shown.Length > 400) shown = shown[..400] + "...";
        return "The analyzer's reply could not be read - " + reason + ".\n\nIt replied:\n" + shown;
    }
}
