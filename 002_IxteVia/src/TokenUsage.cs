using System.Text.Json;

namespace IxteVia;

/// <summary>
/// What a turn cost in tokens — and in money, when the agent reports it.
/// Every field is nullable: an agent that didn't say stays unmeasured, which
/// is not the same as an agent that said zero.
/// </summary>
/// <remarks>
/// Where the numbers come from differs the way the transports do — Claude in
/// the single final result, Codex streaming its count, the CLI printing a
/// block of stats at the end. A format that doesn't match is treated as
/// unmeasured.
/// </remarks>
public sealed record TokenUsage(
    long? Input, long? Cached, long? Output, long? Reasoning, decimal? CostUsd = null)
{
    /// <summary>
    /// Adds a set of usages field by field. A field is known in the sum only when every usage knows
    /// it, so one unmeasured turn makes the total unmeasured rather than too low. For example,
    /// Input of 100 and 50 gives 150, while 100 and null gives null. An empty list gives zeros,
    /// since All is true of nothing.
    /// </summary>
    public static TokenUsage Sum(IEnumerable<TokenUsage> usages)
    {
        var list = usages.ToList();
        // Cost follows the same rule as the counts: it is summed only when every usage carries a
        // dollar figure.
        decimal? cost = list.All(u => u.CostUsd != null) ? list.Sum(u => u.CostUsd!.Value) : null;
        return new TokenUsage(
            SumOf(list, u => u.Input),
            SumOf(list, u => u.Cached),
            SumOf(list, u => u.Output),
            SumOf(list, u => u.Reasoning),
            cost);

        // A local function, so the same all-or-nothing rule holds for each of the four counts.
        static long? SumOf(List<TokenUsage> list, Func<TokenUsage, long?> field)
            => list.All(u => field(u) != null) ? list.Sum(u => field(u)!.Value) : null;
    }

    /// <summary>Claude prints one <c>result</c> at the end carrying the token counts and the dollar figure.</summary>
    public static TokenUsage? FromClaude(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object ||
            !result.TryGetProperty("usage", out var u) ||
            u.ValueKind != JsonValueKind.Object)
            return null;

        var input = Long(u, "input_tokens");
        var cached = Long(u, "cache_read_input_tokens");

        // The cache write is counted with input.
        long? fresh = input == null ? null : input + (Long(u, "cache_creation_input_tokens") ?? 0);
        // Input here is the whole prompt side: the fresh input plus the cache write plus the cache
        // read. For example, 10 + 200 + 5000 gives 5210. If input_tokens is absent, the total
        // stays null, even when the cache figures are present.
        long? total = fresh == null ? null : fresh + (cached ?? 0);

        decimal? cost = result.TryGetProperty("total_cost_usd", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetDecimal() : null;

        // Claude Code nests reasoning under output_tokens_details. Absent on turns
        // that didn't reason — Reasoning is then left null (unknown).
        long? reason = u.TryGetProperty("output_tokens_details", out var det)
            ? Long(det, "thinking_tokens")
            : null;

        // Output and cost may each be null on their own, independently of the input total.
        return new TokenUsage(total, cached, Long(u, "output_tokens"), reason, cost);
    }

    /// <summary>
    /// codex app-server streams per-turn counts server-side as
    /// <c>thread/tokenUsage/updated</c>. The <c>last</c> block is this turn alone;
    /// <c>total</c> is the whole thread, which is not what we want right after
    /// resume (it would include prior turns we've already counted).
    /// </summary>
    public static TokenUsage? FromCodexUpdate(JsonElement updateParams)
    {
        if (updateParams.ValueKind != JsonValueKind.Object ||
            !updateParams.TryGetProperty("tokenUsage", out var tu) ||
            !tu.TryGetProperty("last", out var b) ||
            b.ValueKind != JsonValueKind.Object)
            return null;

        return new TokenUsage(
            Long(b, "inputTokens"),
            Long(b, "cachedInputTokens"),
            Long(b, "outputTokens"),
            Long(b, "reasoningOutputTokens"),
            null); // Codex reports no cost in the protocol.
    }

    /// <summary>
    /// codex exec ends a turn with a <c>turn.completed</c> JSON line carrying
    /// the bill. Multiple turns can run inside one exec session, so the
    /// completions are summed.
    /// </summary>
    public static TokenUsage? FromCodexExec(string jsonLines)
    {
        var turns = new List<TokenUsage>();
        foreach (var raw in jsonLines.Split('\n'))
        {
            var line = raw.Trim();
            // This is a cheap text check to skip the many non-completion lines before paying for a
            // parse. The type is still checked exactly after parsing.
            if (!line.StartsWith('{') || !line.Contains("\"turn.completed\"", StringComparison.Ordinal))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var evt = doc.RootElement;
                // A line may mention "turn.completed" in some other field, so the real type is
                // compared here.
                if (!evt.TryGetProperty("type", out var t) || t.GetString() != "turn.completed")
                    continue;
                if (!evt.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object)
                    continue;
                turns.Add(new TokenUsage(
                    Long(u, "input_tokens"),
                    Long(u, "cached_input_tokens"),
                    Long(u, "output_tokens"),
                    Long(u, "reasoning_output_tokens"),
                    null));
            }
            catch (JsonException) { /* truncated line; skip */ }
        }
        // With no completed turn the result is null, meaning unmeasured, never a zero bill.
        return turns.Count > 0 ? Sum(turns) : null;
    }

    /// <summary>
    /// The Gemini CLI prints per-model stats at the end of a non-interactive
    /// run. One invocation can touch multiple models (main + subagents), so we
    /// sum them. Callers must treat null as unmeasured, not zero.
    /// </summary>
    public static TokenUsage? FromGemini(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("stats", out var stats) ||
            !stats.TryGetProperty("models", out var models) ||
            models.ValueKind != JsonValueKind.Object)
            return null;

        var perModel = new List<TokenUsage>();
        foreach (var prop in models.EnumerateObject())
        {
            if (!prop.Value.TryGetProperty("tokens", out var tok) || tok.ValueKind != JsonValueKind.Object)
                continue;
            // Input = prompt and Cached = cached, reported separately.
            perModel.Add(new TokenUsage(
                Long(tok, "prompt"),
                Long(tok, "cached"),
                Long(tok, "candidates"),
                Long(tok, "thoughts"),
                null));
        }
        // If one model lacks a figure, the summed field becomes null for the whole run.
        return perModel.Count > 0 ? Sum(perModel) : null;
    }

    /// <summary>
    /// Missing, non-numeric or out-of-range values, such as fractions or values beyond long, all
    /// read as null rather than zero.
    /// </summary>
    private static long? Long(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object &&
           e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.Number &&
           v.TryGetInt64(out var n)
            ? n : null;
}
