/*
 * Lists the extra AI services that are reached with the user's own key, builds a connector for
 * each, checks a key against its service, and stores each key on disk. MoreAis.Built is the fixed
 * list, and All hands it to Content.Current.MoreAis, so Find searches whatever that returns.
 * Connector picks ChatApiConnector for Chat-format entries and ResponsesApiConnector for the rest,
 * then sets the models. ChatApiConnector sends one user message, reads either a single JSON reply
 * or streamed deltas, and Finish turns the text, finish reason and usage into an AgentReply.
 * MoreAiKeys reads and writes each key in its own file under AppInfo.Data.
 */
namespace IxteVia;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// The other services QuaveRio can talk to. All on their own API key.
public static class MoreAis
{
    /// <summary>
    /// Each read calls Content.Current.MoreAis with Built, so nothing is cached here.
    /// </summary>
    public static IReadOnlyList<MoreAi> All => Content.Current.MoreAis(Built);

    /// <summary>
    /// Each entry gives id, name, vendor, wire format, endpoint, an optional models URL, key page,
    /// default and quick model ids, the model choices, a notice and four flags; a null models URL
    /// makes CheckKeyAsync POST a tiny request to the endpoint instead.
    /// </summary>
    internal static readonly IReadOnlyList<MoreAi> Built = new MoreAi[]
    {
        new("grok", "Grok", "xAI", MoreAiFormat.Responses, "https://api.x.ai/v1/responses", "https://api.x.ai/v1/models",
            "https://console.x.ai/team/default/api-keys", "grok-4.7", "grok-4.3",
            new ModelChoice[] { new("grok-4.7", "Grok 4.7", "xAI's strongest. $2 in / $6 out per million tokens."),
                                new("grok-4.3", "Grok 4.3", "Cheaper and quicker. $1.25 in / $2.50 out per million tokens.") },
            "xAI's API, billed by xAI. What xAI keeps of your prompts is set by xAI's terms.", true, false, false, false),
        new("perplexity", "Perplexity", "Perplexity", MoreAiFormat.Responses, "https://api.perplexity.ai/v1/responses", null,
            "https://console.perplexity.ai/", "perplexity/sonar", "perplexity/sonar",
            new ModelChoice[] { new("perplexity/sonar", "Sonar", "Searches the web and lists its sources under each answer. $0.25 in / $2.50 out per million tokens, plus about $2.50 per 1,000 searches.") },
            "Perplexity searches the web for each answer (not for the referee's quick board) and lists its sources. Each search is billed by Perplexity, about a quarter of a cent.", false, true, false, false),
        new("mistral", "Mistral", "Mistral AI", MoreAiFormat.Chat, "https://api.mistral.ai/v1/chat/completions", "https://api.mistral.ai/v1/models",
            "https://console.mistral.ai/", "mistral-large-latest", "mistral-small-latest",
            new ModelChoice[] { new("mistral-large-latest", "Large", "Mistral's strongest. About $0.70 in / $2.10 out per million tokens."),
                                new("mistral-small-latest", "Small", "Quick and cheap. $0.15 in / $0.60 out per million tokens.") },
            "Mistral AI is a French company; its API is billed by Mistral.", true, false, false, false),
        new("deepseek", "DeepSeek", "DeepSeek", MoreAiFormat.Chat, "https://api.deepseek.com/chat/completions", "https://api.deepseek.com/models",
            "https://platform.deepseek.com/api_keys", "deepseek-v4-pro", "deepseek-flash",
            new ModelChoice[] { new("deepseek-v4-pro", "V4 Pro", "DeepSeek's strongest. $1.32 in / $3.96 out per million tokens at peak hours, half that off-peak."),
                                new("deepseek-flash", "Flash", "Quick and very cheap. $0.30 in / $1.20 out per million tokens at peak hours, half that off-peak.") },
            "DeepSeek is a Chinese company: what you send goes to its servers in China. Don't send anything confidential. Pictures aren't sent to it.", false, false, true, true)
    };

    /// <summary>
    /// Id or display name both match, ignoring case, and the first hit wins; for example "MISTRAL"
    /// finds the entry with id "mistral", and an unknown name gives null.
    /// </summary>
    public static MoreAi? Find(string idOrName) =>
        All.FirstOrDefault(a => a.Id.Equals(idOrName, StringComparison.OrdinalIgnoreCase) ||
                                a.Name.Equals(idOrName, StringComparison.OrdinalIgnoreCase));

    public static ApiConnector Connector(MoreAi ai, Func<string?> key, HttpMessageHandler? handler = null)
    {
        // Every format other than Chat goes to ResponsesApiConnector with site capture, server
        // tools and kept state switched off, and with pictures and web search taken from the
        // entry.
        ApiConnector connector = ai.Format == MoreAiFormat.Chat
            ? new ChatApiConnector(ai, key, handler)
            : new ResponsesApiConnector(ai.Vendor, AppInfo.Reached(ai.Endpoint), key, handler, captureSite: false, serverTools: false,
                                        keepsState: false, images: ai.Images, webSearch: ai.WebSearch);
        // ChatApiConnector.AskAsync reads Model and QuickModel, so these must be set before the
        // first call.
        connector.Model = ai.Default;
        connector.QuickModel = ai.Quick;
        connector.Choices = ai.Models;
        return connector;
    }

    /// <summary>Asks the service whether this key is accepted.</summary>
    public static async Task<string?> CheckKeyAsync(MoreAi ai, string key, HttpMessageHandler? handler = null,
                                                    CancellationToken cancel = default)
    {
        using HttpClient http = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(30) } : new HttpClient(handler);
        using HttpRequestMessage request = ai.ModelsUrl is { } listing
            ? new HttpRequestMessage(HttpMethod.Get, AppInfo.Reached(listing))
            : new HttpRequestMessage(HttpMethod.Post, AppInfo.Reached(ai.Endpoint))
              {
                  // Without a models listing, a short request to the service itself shows whether the key works.
                  Content = new StringContent(new JsonObject { ["model"] = ai.Quick, ["input"] = "Hi", ["max_output_tokens"] = 16 }
                            .ToJsonString(), Encoding.UTF8, "application/json")
              };
        // Trimming drops spaces or line breaks picked up while pasting; Write trims too, so the
        // key checked here and the key saved match.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Trim());
        try
        {
            using HttpResponseMessage response = await http.SendAsync(request, cancel);
            // Null means accepted; anything else is a message for the user. 401 and 403 mean the
            // key was refused, 402 means no credit, 429 means a rate limit, and every other
            // status, other 2xx codes included, is reported with its number, e.g. "answered 500
            // (Internal Server Error)".
            return response.StatusCode switch
            {
                HttpStatusCode.OK => null,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    $"{ai.Vendor} didn't accept that key. Check it was copied whole, or create a new one.",
                HttpStatusCode.PaymentRequired =>
                    $"{ai.Vendor} accepted the key, but the account has no credit yet. Add some on {ai.Vendor}'s site, then try again.",
                (HttpStatusCode)429 =>
                    $"{ai.Vendor} says this key has reached its limit for now. Try again later.",
                _ => $"{ai.Vendor} answered {(int)response.StatusCode} ({response.ReasonPhrase}). Try again in a minute."
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A timeout or a cancelled token arrives as TaskCanceledException, so both give this
            // same message rather than an exception.
            return $"QuaveRio couldn't reach {ai.Vendor} to check the key. Is this PC online?";
        }
    }
}

/// An `/v1/chat/completions` service: Mistral, DeepSeek.
public sealed class ChatApiConnector : ApiConnector
{
    /// <summary>
    /// Owned by this connector; without a handler it waits up to ten minutes per request, and with
    /// a handler the HttpClient default timeout applies.
    /// </summary>
    private readonly HttpClient _http;
    private readonly MoreAi _ai;

    public ChatApiConnector(MoreAi ai, Func<string?> key, HttpMessageHandler? handler = null)
        : base(ai.Vendor, key)
    {
        _ai = ai;
        _http = handler is null
            ? new HttpClient { Timeout = TimeSpan.FromMinutes(10) } : new HttpClient(handler);
    }

    /// <summary>
    /// Throws AgentException carrying Problem when no key is stored, and streams only when
    /// access.Partial is set. Attachments that Supported rejects, and all PDFs, are left out, and
    /// the note it returns about them is appended to the prompt so the model still learns of them.
    /// </summary>
    public override async Task<AgentReply> AskAsync(string prompt, string? folder, AgentAccess access,
                                                     CancellationToken cancel)
    {
        string key = Key ?? throw new AgentException(Problem);
        bool stream = access.Partial is not null;
        (IReadOnlyList<Attached> files, string skipped) = Supported(AttachedFiles(access), _ai.Images, pdfs: false);
        prompt += skipped;

        using HttpContent body = Json(w =>
        {
            // Quick calls use QuickModel; all others use Model.
            w.WriteString("model", access.Quick ? QuickModel : Model);
            w.WriteStartArray("messages");
            w.WriteStartObject();
            w.WriteString("role", "user");
            // A picture goes in the way Mistral's multimodal API takes it: the message carries the picture and the question alongside it.
            if (files.Count == 0)
            {
                // With no pictures the content is a plain string; the array form below is used
                // only when at least one picture goes along.
                w.WriteString("content", prompt);
            }
            else
            {
                w.WriteStartArray("content");
                w.WriteStartObject();
                w.WriteString("type", "text");
                w.WriteString("text", prompt);
                w.WriteEndObject();
                foreach (Attached f in files)
                {
                    w.WriteStartObject();
                    w.WriteString("type", "image_url");
                    w.WriteStartObject("image_url");
                    // Builds a data URL from the stored base64, e.g. a PNG gives
                    // "data:image/png;base64," followed by the data.
                    w.WriteString("url", "data:" + f.MediaType + ";base64," + f.Data);
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
            w.WriteEndArray();
            // DeepSeek's older default is far smaller.
            w.WriteNumber("max_tokens", 16000);
            // The fast call must not pay for deep thought.
            if (access.Quick && _ai.QuickWithoutThinking)
            {
                // Sent only when both the call is quick and the entry asks for quick calls without
                // thinking.
                w.WriteStartObject("thinking");
                w.WriteString("type", "disabled");
                w.WriteEndObject();
            }
            if (stream)
            {
                w.WriteBoolean("stream", true);
                // Without stream_options a streamed reply may carry no usage; Finish then gets an
                // undefined element and leaves tokens null.
                if (_ai.StreamUsage)
                {
                    w.WriteStartObject("stream_options");
                    w.WriteBoolean("include_usage", true);
                    w.WriteEndObject();
                }
            }
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, AppInfo.Reached(_ai.Endpoint)) { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        // A missing or empty "choices" leaves choice undefined, so text becomes "" and the reason
        // null instead of throwing.
        if (!stream)
        {
            using JsonDocument document = await Send(_http, request, cancel);
            JsonElement root = document.RootElement;
            JsonElement choice = root.TryGetProperty("choices", out JsonElement choices) &&
                choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                ? choices[0] : default;
            string text = choice.ValueKind == JsonValueKind.Object && choice.TryGetProperty("message", out JsonElement m)
                ? Text(m) : "";
            return Finish(text, Reason(choice), root.TryGetProperty("usage", out JsonElement u) ? u : default);
        }

        // State shared with the callback below; it lives across every streamed event.
        var reply = new StringBuilder();
        string? reason = null;
        JsonElement usage = default;
        bool any = false;
        await StreamAsync(_http, request, e =>
        {
            any = true;
            if (e.TryGetProperty("usage", out JsonElement u) && u.ValueKind == JsonValueKind.Object)
            {
                // Clone keeps the usage readable after the callback returns, since the event's
                // element may not outlive it.
                usage = u.Clone();
            }
            if (e.TryGetProperty("choices", out JsonElement cs) && cs.ValueKind == JsonValueKind.Array && cs.GetArrayLength() > 0)
            {
                JsonElement choice = cs[0];
                if (choice.TryGetProperty("delta", out JsonElement delta))
                {
                    string piece = Text(delta);
                    if (piece.Length > 0)
                    {
                        reply.Append(piece);
                        // Partial gets the whole text so far each time, not just the new piece,
                        // and only when that piece is non-empty.
                        access.Partial!(reply.ToString());
                    }
                }
                // A chunk without finish_reason keeps the one seen earlier, so only the last
                // non-null reason counts.
                reason = Reason(choice) ?? reason;
            }
        }, cancel);
        // No events, or no finish_reason at all, means the stream broke off, so this throws rather
        // than returning a truncated answer as if complete.
        if (!any || reason is null)
        {
            throw new AgentException(Vendor + "'s reply stopped before it finished. Send again.");
        }
        return Finish(reply.ToString(), reason, usage);
    }

    /// A message's text, which a service may send as a plain string or as a list of pieces, each saying what it is.
    private static string Text(JsonElement message)
    {
        // For example content [{"type":"text","text":"Hi
        // "},{"type":"image_url"},{"type":"text","text":"there"}] gives "Hi there"; pieces of any
        // other type are skipped.
        if (!message.TryGetProperty("content", out JsonElement content))
        {
            return "";
        }
        if (content.ValueKind == JsonValueKind.String)
        {
            return content.GetString() ?? "";
        }
        if (content.ValueKind != JsonValueKind.Array)
        {
            return "";
        }
        var sb = new StringBuilder();
        foreach (JsonElement piece in content.EnumerateArray())
        {
            if (piece.TryGetProperty("type", out JsonElement t) && t.GetString() == "text" &&
                piece.TryGetProperty("text", out JsonElement v))
            {
                sb.Append(v.GetString());
            }
        }
        return sb.ToString();
    }

    private static string? Reason(JsonElement choice)
    {
        // Null when the choice is undefined or its finish_reason is missing or not a string.
        return choice.ValueKind == JsonValueKind.Object && choice.TryGetProperty("finish_reason", out JsonElement r) &&
               r.ValueKind == JsonValueKind.String ? r.GetString() : null;
    }

    private AgentReply Finish(string text, string? reason, JsonElement usage)
    {
        // A content filter refusal with some text left is returned as that text; only an empty one
        // throws below.
        text = text.Trim();
        // A filter's refusal says nothing, and saying so beats an answer that comes out blank.
        if (reason == "content_filter" && text.Length == 0)
        {
            throw new AgentException(Vendor + "'s model declined to answer this one. Rephrasing it, or asking another AI, may help.");
        }
        // For "length", e.g. text "Part one" becomes "Part one" plus a blank line and the
        // cut-short note.
        if (reason == "length")
        {
            text += "\n\n(Cut short: the reply reached its length limit.)";
        }
        TokenUsage? tokens = null;
        if (usage.ValueKind == JsonValueKind.Object)
        {
            // Cached tokens come from prompt_cache_hit_tokens first and fall back to
            // prompt_tokens_details.cached_tokens; thoughts come from
            // completion_tokens_details.reasoning_tokens.
            long? input = Long(usage, "prompt_tokens"),
                  cached = Long(usage, "prompt_cache_hit_tokens") ??
                      (usage.TryGetProperty("prompt_tokens_details", out JsonElement d) ? Long(d, "cached_tokens") : null),
                  output = Long(usage, "completion_tokens"),
                  thoughts = usage.TryGetProperty("completion_tokens_details", out JsonElement o) ? Long(o, "reasoning_tokens") : null;
            tokens = new TokenUsage(input, cached, output, thoughts);
        }
        // The reply always carries an empty string list and a null third value from this
        // connector.
        return new AgentReply(text, Array.Empty<string>(), null, tokens);
    }
}

/// The stored key for each of the others.
public static class MoreAiKeys
{
    /// <summary>
    /// One file per service id, e.g. "mistral-key.bin" inside AppInfo.Data.
    /// </summary>
    private static string File(MoreAi ai) => Path.Combine(AppInfo.Data, ai.Id + "-key.bin");

    public static string? Get(MoreAi ai) => Read(File(ai));

    /// <summary>The key saved in <paramref name="file"/>, or null when there is none or it can't be opened on this
    /// account; <see cref="AiAuthentication"/> keeps its keys the same way.</summary>
    internal static string? Read(string file)
    {
        try
        {
            // Protect with encrypt false turns the stored bytes back into the key; an empty result
            // counts as no key.
            string? key = System.IO.File.Exists(file)
                ? Encoding.UTF8.GetString(GeminiKey.Protect(System.IO.File.ReadAllBytes(file), encrypt: false))
                : null;
            return string.IsNullOrEmpty(key) ? null : key;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    public static void Save(MoreAi ai, string key) => Write(File(ai), key);

    /// <summary>Saves a key encrypted in <paramref name="file"/>; the encrypting comes before the file is touched,
    /// so a failure leaves the previous key as it was.</summary>
    internal static void Write(string file, string key)
    {
        // Creates the data folder first, so the very first save succeeds on a fresh install.
        Directory.CreateDirectory(AppInfo.Data);
        // The key is trimmed before it is stored, so Read returns it without surrounding
        // whitespace.
        System.IO.File.WriteAllBytes(file, GeminiKey.Protect(Encoding.UTF8.GetBytes(key.Trim()), encrypt: true));
    }

    public static void Remove(MoreAi ai)
    {
        // Deleting an absent key is a no-op rather than an error.
        if (System.IO.File.Exists(File(ai)))
        {
            System.IO.File.Delete(File(ai));
        }
    }
}
