namespace IxteVia;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

/// An OpenAI-style `/v1/responses` service: xAI, Perplexity.
public sealed class ResponsesApiConnector : ApiConnector
{
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly bool _keepsState;
    private readonly bool _images;
    private readonly bool _webSearch;

    /// <param name="captureSite">Capturing the page a reply comes from; no service here has it, so it changes nothing.</param>
    /// <param name="serverTools">The vendor's own server-side tools; no service here has them on, so none is offered.</param>
    /// <param name="keepsState">Whether the vendor may keep the request and reply on its servers (<c>store</c>).</param>
    /// <param name="images">Whether pictures are sent.</param>
    /// <param name="webSearch">Whether each answer searches the web (<c>web_search</c>); a quick turn never does.</param>
    public ResponsesApiConnector(string vendor, string endpoint, Func<string?> key, HttpMessageHandler? handler,
                                 bool captureSite, bool serverTools, bool keepsState, bool images, bool webSearch)
        : base(vendor, key)
    {
        _endpoint = endpoint;
        _keepsState = keepsState;
        _images = images;
        _webSearch = webSearch;
        // Ten minutes, since a long reply from a strong model can take a while before it finishes.
        _http = handler is null
            ? new HttpClient { Timeout = TimeSpan.FromMinutes(10) } : new HttpClient(handler);
    }

    public override async Task<AgentReply> AskAsync(string prompt, string? folder, AgentAccess access,
                                                     CancellationToken cancel)
    {
        // Key is read once so the same value goes into the header even if the stored key changes
        // meanwhile.
        string key = Key ?? throw new AgentException(Problem);
        // Streaming is chosen only when someone is listening for partial text; otherwise the whole
        // reply is read at once.
        bool stream = access.Partial is not null;
        (IReadOnlyList<Attached> files, string skipped) = Supported(AttachedFiles(access), _images, pdfs: false);
        // The note about attachments that couldn't be sent is added to the prompt, so the model
        // knows they are missing.
        prompt += skipped;

        using HttpContent body = Json(w =>
        {
            w.WriteString("model", access.Quick ? QuickModel : Model);
            if (files.Count == 0)
            {
                // With no pictures the input stays a plain string.
                w.WriteString("input", prompt);
            }
            else
            {
                w.WriteStartArray("input");
                w.WriteStartObject();
                w.WriteString("role", "user");
                w.WriteStartArray("content");
                w.WriteStartObject();
                w.WriteString("type", "input_text");
                w.WriteString("text", prompt);
                w.WriteEndObject();
                foreach (Attached f in files)
                {
                    w.WriteStartObject();
                    w.WriteString("type", "input_image");
                    w.WriteString("image_url", "data:" + f.MediaType + ";base64," + f.Data);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
                w.WriteEndArray();
            }
            w.WriteNumber("max_output_tokens", 16000);
            if (!_keepsState) w.WriteBoolean("store", false);
            // The quick call doesn't pay for searches.
            if (_webSearch && !access.Quick)
            {
                w.WriteStartArray("tools");
                w.WriteStartObject();
                w.WriteString("type", "web_search");
                w.WriteEndObject();
                w.WriteEndArray();
            }
            if (stream) w.WriteBoolean("stream", true);
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        if (!stream)
        {
            using JsonDocument document = await Send(_http, request, cancel);
            return Finish(Text(document.RootElement), document.RootElement);
        }

        var reply = new StringBuilder();
        JsonElement? done = null;
        await StreamAsync(_http, request, e =>
        {
            switch (e.TryGetProperty("type", out JsonElement t) ? t.GetString() : null)
            {
                case "response.output_text.delta" when e.TryGetProperty("delta", out JsonElement delta) &&
                                                       delta.GetString() is { Length: > 0 } piece:
                    reply.Append(piece);
                    // Each call hands over the whole reply so far, not just the new piece, so the
                    // receiver can replace what it shows.
                    access.Partial!(reply.ToString());
                    break;
                // The finished response carries the usage and why it stopped. The element belongs to
                // an event document that is gone once the callback returns, so it is cloned.
                case "response.completed" or "response.incomplete" when e.TryGetProperty("response", out JsonElement r):
                    done = r.Clone();
                    break;
                // A failure part-way carries its sentence in the failed response's error, or in the event.
                case "response.failed":
                    JsonElement error = e.TryGetProperty("response", out JsonElement failed) &&
                                        failed.TryGetProperty("error", out JsonElement inner) ? inner : e;
                    throw new AgentException(Vendor + " stopped with an error: " +
                        (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out JsonElement said) ? said.GetString() : error.GetRawText()));
                case "error":
                    throw new AgentException(Vendor + " stopped with an error: " +
                        (e.TryGetProperty("message", out JsonElement message) ? message.GetString() : e.GetRawText()));
            }
        }, cancel);
        // A stream that never said it finished is reported as cut off, so the user is asked to send
        // again.
        if (done is not { } response)
        {
            throw new AgentException(Vendor + "'s reply stopped before it finished. Send again.");
        }
        return Finish(reply.Length > 0 ? reply.ToString() : Text(response), response);
    }

    /// The reply's text: every `output_text` piece of its messages, in order.
    private static string Text(JsonElement response)
    {
        var sb = new StringBuilder();
        foreach (JsonElement item in Output(response))
        {
            if (!item.TryGetProperty("type", out JsonElement type) || type.GetString() != "message" ||
                !item.TryGetProperty("content", out JsonElement content) || content.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (JsonElement piece in content.EnumerateArray())
            {
                if (piece.TryGetProperty("type", out JsonElement t) && t.GetString() == "output_text" &&
                    piece.TryGetProperty("text", out JsonElement v))
                {
                    sb.Append(v.GetString());
                }
            }
        }
        return sb.ToString();
    }

    private static IEnumerable<JsonElement> Output(JsonElement response) =>
        response.ValueKind == JsonValueKind.Object && response.TryGetProperty("output", out JsonElement output) &&
        output.ValueKind == JsonValueKind.Array ? output.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private AgentReply Finish(string text, JsonElement response)
    {
        text = text.Trim();
        string? reason = response.TryGetProperty("incomplete_details", out JsonElement details) &&
                         details.ValueKind == JsonValueKind.Object && details.TryGetProperty("reason", out JsonElement r) &&
                         r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        // A filter's refusal says nothing, and saying so beats an answer that comes out blank.
        if (reason == "content_filter" && text.Length == 0)
        {
            throw new AgentException(Vendor + "'s model declined to answer this one. Rephrasing it, or asking another AI, may help.");
        }
        if (text.Length == 0)
        {
            throw new AgentException(Vendor + " finished without a reply.");
        }
        if (reason == "max_output_tokens")
        {
            text += "\n\n(Cut short: the reply reached its length limit.)";
        }
        // A searching service lists the pages it read under the answer; its [n] marks are their ids.
        var sources = Output(response)
            .Where(i => i.TryGetProperty("type", out JsonElement t) && t.GetString() == "search_results" &&
                        i.TryGetProperty("results", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
            .SelectMany(i => i.GetProperty("results").EnumerateArray())
            .Select(s => (Id: Long(s, "id"), Title: s.TryGetProperty("title", out JsonElement title) ? title.GetString() : null,
                          Url: s.TryGetProperty("url", out JsonElement url) ? url.GetString() : null))
            .Where(s => s.Url is { Length: > 0 })
            .ToList();
        if (sources.Count > 0)
        {
            text += "\n\nSources:\n" + string.Join("\n", sources.Select((s, i) => $"[{s.Id ?? i + 1}] {s.Title ?? s.Url}: {s.Url}"));
        }
        TokenUsage? tokens = null;
        if (response.TryGetProperty("usage", out JsonElement usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // Cached input is read from OpenAI's field first, then from Perplexity's. Each count is
            // null when the service leaves it out.
            JsonElement input = usage.TryGetProperty("input_tokens_details", out JsonElement i) ? i : default;
            long? cached = Long(input, "cached_tokens") ?? Long(input, "cache_read_input_tokens"),
                  thoughts = usage.TryGetProperty("output_tokens_details", out JsonElement o) ? Long(o, "reasoning_tokens") : null;
            tokens = new TokenUsage(Long(usage, "input_tokens"), cached, Long(usage, "output_tokens"), thoughts);
        }
        return new AgentReply(text, Array.Empty<string>(), null, tokens);
    }
}
