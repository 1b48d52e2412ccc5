namespace IxteVia;

using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>
/// A voice over Google's Gemini API (<c>generativelanguage.googleapis.com</c>), used directly with a key. It answers in one piece, or, when a
/// partial reply is wanted, as a <b>Server-Sent Events stream</b> (the endpoint's <c>alt=sse</c> mode), where each event is one JSON piece of
/// the answer. Attachments are sent inline as base64 data with their media type.
/// </summary>
public sealed class GeminiApiConnector : ApiConnector
{
    private readonly HttpClient _http;

    public GeminiApiConnector(Func<string?> key, HttpMessageHandler? handler = null)
        : base("Google", key)
    {
        // Only the client built here gets the ten-minute timeout; one built over an injected
        // handler keeps HttpClient's default timeout.
        _http = handler is null ? new HttpClient { Timeout = TimeSpan.FromMinutes(10) } : new HttpClient(handler);
        Model = "flash";
        Choices = Content.Current.GeminiModels.Select(m => new ModelChoice(m.Id, m.Name, m.Tip)).ToList();
        QuickModel = Content.Current.GeminiQuick;
    }

    /// <summary>
    /// The model name the endpoint is given for a member's model id: a full <c>gemini-</c> name as it is, and a bare one as its family's
    /// alias (<c>flash</c> becomes <c>gemini-flash-latest</c>).
    /// </summary>
    public static string ApiModel(string id) => id.StartsWith("gemini-", StringComparison.Ordinal) ? id : "gemini-" + id + "-latest";

    public override async Task<AgentReply> AskAsync(string prompt, string? folder, AgentAccess access, CancellationToken cancel)
    {
        var key = Key;
        if (key is null) throw new AgentException(Problem);

        // Quick asks use QuickModel. Both ids go through ApiModel, so either may be a bare family
        // name or a full gemini- name.
        var model = ApiModel(access.Quick ? QuickModel : Model);
        var body = Json(w =>
        {
            w.WriteStartArray("contents");
            w.WriteStartObject();
            w.WriteString("role", "user");
            w.WriteStartArray("parts");
            w.WriteStartObject();
            w.WriteString("text", prompt);
            w.WriteEndObject();
            // The prompt is always the first part. Each attached file follows as its own
            // inline_data part in the same user turn.
            foreach (var file in AttachedFiles(access))
            {
                w.WriteStartObject();
                w.WriteStartObject("inline_data");
                w.WriteString("mime_type", file.MediaType);
                w.WriteString("data", file.Data);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndArray();
        });
        var streaming = access.Partial is not null;
        // The streaming method is used only when a partial callback is given. alt=sse asks for the
        // answer as Server-Sent Events.
        var url = AppInfo.Reached("https://generativelanguage.googleapis.com/v1beta/models/" + model + ":" + (streaming ? "streamGenerateContent?alt=sse" : "generateContent"));
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = body };
        // The key travels in a header, so the URL itself never carries it.
        request.Headers.Add("x-goog-api-key", key);

        var reply = new Piece();
        if (streaming)
        {
            // Each event has the shape of a whole reply: candidates[0].content.parts[] of text, and usageMetadata. Each one that added words
            // to the reply hands on the reply so far.
            await StreamAsync(_http, request, e =>
            {
                // Partial gets the whole text so far, not just the new piece. It is called only
                // for events that added words.
                if (Add(e, reply)) access.Partial!(reply.Text.ToString());
            }, cancel);
        }
        else
        {
            using var doc = await Send(_http, request, cancel);
            Add(doc.RootElement, reply);
        }
        // This check runs after both paths. A reply made only of thought parts also counts as
        // empty here.
        if (reply.Text.Length == 0)
        {
            // A message the model declines to answer comes back with no text - or a candidate that stopped on a safety category - and not an
            // error, so say plainly what happened rather than showing an empty bubble.
            var declined = reply.Finish is "SAFETY" or "PROHIBITED_CONTENT" or "BLOCKLIST";
            // The finish reason is looked at before the block reason, so a safety stop on a
            // candidate wins over promptFeedback.
            throw new AgentException(declined
                ? "Gemini declined to answer this one. Rephrasing it, or asking another AI, may help."
                : reply.Blocked is not null ? "Gemini declined the message (" + reply.Blocked + ")." : "Gemini finished without a reply.");
        }

        var text = reply.Text.ToString().Trim();
        // The note goes after the trim, so a blank line always separates it from the last words.
        if (reply.Finish == "MAX_TOKENS") text += "\n\n(Cut short: the reply reached its length limit.)";
        return new AgentReply(text, Array.Empty<string>(), Usage: reply.Usage);
    }

    /// <summary>
    /// Fold one response into the reply as it forms, or, for the streamed version, one event of it. Returns whether it added new words to the
    /// reply. Events that add no words are folded in all the same, so the last finish reason and token counts seen are kept.
    /// </summary>
    private static bool Add(JsonElement r, Piece into)
    {
        var added = false;
        // Only the first candidate is read. A missing or empty array leaves Finish as earlier
        // events set it.
        if (r.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array && candidates.GetArrayLength() > 0)
        {
            var candidate = candidates[0];
            // Each event that has one overwrites Finish, so the last reason seen is the one kept.
            if (candidate.TryGetProperty("finishReason", out var finish)) into.Finish = finish.GetString();
            if (candidate.TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
            {
                // Parts flagged thought: true are reasoning, never the reply.
                foreach (var part in parts.EnumerateArray())
                {
                    if (!part.TryGetProperty("text", out var t)) continue;
                    if (part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True) continue;
                    // Empty text strings don't count as added, so they never trigger a Partial
                    // call.
                    if (t.GetString() is { Length: > 0 } s) { into.Text.Append(s); added = true; }
                }
            }
        }

        // Usage is replaced, not summed, so the last counts seen are the ones reported. Cached and
        // thought counts fall back to 0; prompt and candidate counts stay null when absent.
        if (r.TryGetProperty("usageMetadata", out var u) && u.ValueKind == JsonValueKind.Object)
            into.Usage = new TokenUsage(
                Long(u, "promptTokenCount"),
                Long(u, "cachedContentTokenCount") ?? 0,
                Long(u, "candidatesTokenCount"),
                Long(u, "thoughtsTokenCount") ?? 0,
                CostUsd: null);
        if (r.TryGetProperty("promptFeedback", out var feedback) && feedback.TryGetProperty("blockReason", out var reason))
            into.Blocked = reason.GetString();
        return added;
    }

    /// <summary>The reply as it has formed so far, folded in by <see cref="Add"/>.</summary>
    private sealed class Piece
    {
        public readonly StringBuilder Text = new();
        public string? Finish;
        public string? Blocked;
        public TokenUsage? Usage;
    }
}
