using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace IxteVia;

/// <summary>
/// Talks to a vendor's own chat API, with the user's own API key, straight from this machine.
/// One subclass per vendor, because each speaks its own dialect: OpenAI's Chat Completions,
/// Google's generateContent, Anthropic's Messages. What they share (a key, posting, reading the
/// JSON back, turning every way it can fail into words a person can act on) lives here.
///
/// Nothing here lets the model run commands: a vendor's chat endpoint doesn't include those.
/// So every agent this class is in says so, and we've never called that a limitation to hide.
/// </summary>
public abstract class ApiConnector : IAgentConnector
{
    private readonly Func<string?> key;

    /// <param name="vendor">Used in the words: "OpenAI", "Google Gemini", "Anthropic".</param>
    /// <param name="key">Reads the user's key from settings every call, so a key saved
    /// while this engine exists is the one it sends with.</param>
    protected ApiConnector(string vendor, Func<string?> key)
    {
        this.key = key;
        Vendor = vendor;
        Model = "";
        QuickModel = "";
        Choices = Array.Empty<ModelChoice>();
    }

    public string Vendor { get; }

    /// <summary>
    /// A key that is only whitespace trims to empty and counts as missing. That way Problem and the
    /// request agree on whether there is a key.
    /// </summary>
    protected string? Key { get { var k = key()?.Trim(); return k is { Length: > 0 } ? k : null; } }

    /// <remarks>No default, and so: a vendor's endpoint answers a question and stops; it never
    /// touches a file, however much its SDK could. So every one of these says it can't.</remarks>
    public abstract Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel);

    public string? Problem => Key is null ? "No " + Vendor + " API key yet: add yours in Settings." : null;

    public string Model { get; set; }
    public string QuickModel { get; set; }
    public IReadOnlyList<ModelChoice> Choices { get; protected internal set; }

    public bool CanEdit => false;
    public bool HasTools => false;
    public bool KeepsSessions => false;
    public string? NoToolsGap => null;
    public bool UsesBrowser => false;
    public bool UsesHelpers => false;
    public (string Program, string Arguments)? SignInCommand => null;
    public Task<bool?> SignedInAsync(CancellationToken cancel) => Task.FromResult<bool?>(null);

    /// <summary>
    /// A failed reply turned into the one thing a person can act on: what to do next, so nobody has
    /// to know what an HTTP status code means. Every connector says it the same way, so a 404 reads
    /// the same whichever vendor it came from.
    /// </summary>
    /// <remarks>
    /// <paramref name="reason"/> is the API's own word for the kind of error. It is passed on only
    /// when ZenrilioAI's free taste answers that it is busy; every other failure is told by its status.
    /// </remarks>
    protected AgentException Failed(HttpStatusCode? status, string detail, string? reason = null)
    {
        // Arm order matters. The busy arm comes first, so a 409 or 502 from the free-taste vendor
        // shows its own detail, while the same codes from any other vendor fall through to the
        // last arm.
        string told = status switch
        {
            // ZenrilioAI telling you *it* is busy. Not OpenAI on our behalf: saying so would
            // charge someone with a fault that isn't theirs.
            HttpStatusCode.Conflict or HttpStatusCode.BadGateway when Vendor == "ZenrilioAI's free taste" => detail,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                $"{Vendor} didn't accept the API key. Check it in Settings, or make a new one on {Vendor}'s site.",
            // 429 is several different things, and saying "too many requests" at someone whose real
            // fault is a negative balance is the exact dead end a good error message avoids.
            (HttpStatusCode)429 =>
                $"{Vendor} says too many requests, or the key's credit has run out. "
                + $"Wait a minute and send again, or check the key's billing on {Vendor}'s site.",
            HttpStatusCode.PaymentRequired =>
                $"{Vendor} accepted the key, but the account has no API credit or budget set up yet. "
                + $"Add one in {Vendor}'s billing settings, then send again.",
            null => "Couldn't reach " + Vendor + ": " + detail,
            _ => $"{Vendor} answered {(int)status}: {CliRunner.Short(detail, 300)}",
        };

        // ZenrilioAI: "No upstream reply, usage refunded." and "Upstream error, usage refunded." The status is honest
        // (so the receipt and the resend card agree with what happened), and the reason says what it
        // already seems to say: nobody can compare a refund to a 200 in their head, so without this
        // line the difference between the two gave watchers every reason to think we'd charged them.
        bool busy = status is HttpStatusCode.Conflict or HttpStatusCode.BadGateway;
        // The reason comes back only for that vendor's busy answers. For every other failure the
        // exception carries null, whatever the body said.
        return new AgentException(told, busy && Vendor == "ZenrilioAI's free taste" ? reason : null);
    }

    /// <summary>The API's own word for what went wrong, or null if it didn't give one.</summary>
    protected static string? ErrorReason(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error)
                   && error.ValueKind == JsonValueKind.Object
                   && error.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String
                ? reason.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Vendors put their errors where there's no uniform home, so find the human line.</summary>
    protected static string ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // If "error" is a string rather than an object, its JSON text is shown. If its message
            // is JSON null, the whole body is shown.
            if (doc.RootElement.TryGetProperty("error", out var error))
                return error.ValueKind == JsonValueKind.Object
                       && error.TryGetProperty("message", out var message)
                    ? message.GetString() ?? body
                    : error.ToString();
        }
        catch (JsonException) { }   // an error page that isn't JSON, and that is fine: show the body
        // This is also reached when the root has no "error" property, so the caller always gets
        // some text.
        return body;
    }

    /// <summary>Writes the JSON request body; the object itself is already open and gets closed for you.</summary>
    protected static ByteArrayContent Json(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The writer must be disposed, which flushes it, before WrittenSpan holds every byte. That
        // is why the array is taken only after this block closes.
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            write(json);
            json.WriteEndObject();
        }
        return new ByteArrayContent(buffer.WrittenSpan.ToArray())
        { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
    }

    /// <summary>
    /// Sends one request and reads the one JSON document that answers it. Non-2xx becomes an
    /// <see cref="AgentException"/> with <see cref="Failed"/>'s words.
    /// </summary>
    protected async Task<JsonDocument> Send(HttpClient http, HttpRequestMessage request, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try { response = await http.SendAsync(request, cancel); }
        catch (HttpRequestException error) { throw Failed(null, error.Message); }

        using (response)
        {
            // The body is read before the status is checked, because both the error words and the
            // successful JSON come from it.
            string body = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
                throw Failed(response.StatusCode, ErrorMessage(body), ErrorReason(body));

            try { return JsonDocument.Parse(body); }
            catch (JsonException) { throw Failed(response.StatusCode, "its reply couldn't be read."); }
        }
    }

    /// <summary>
    /// Sends a request that's answered with server-sent events, and hands each one's JSON to the
    /// vendor along as it arrives. "data: [DONE]" is OpenAI's way of saying it's finished, which
    /// isn't JSON, hence told apart rather than parsed.
    ///
    /// A failure that arrives part-way through is the hard one: the headers said success, some
    /// text has already been shown, and then the connection dies or the answer runs out. Saying
    /// so, in two different words each, is the whole point.
    /// </summary>
    protected async Task StreamAsync(HttpClient http, HttpRequestMessage request,
                                     Action<JsonElement> onEvent, CancellationToken cancel)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        HttpResponseMessage response;
        // ResponseHeadersRead hands back the response once the headers arrive, so events can be
        // read as they come. Otherwise nothing would reach onEvent until the whole reply had been
        // buffered.
        try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel); }
        catch (HttpRequestException error) { throw Failed(null, error.Message); }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(cancel);
                throw Failed(response.StatusCode, ErrorMessage(body), ErrorReason(body));
            }

            try
            {
                using var stream = await response.Content.ReadAsStreamAsync(cancel);
                using var lines = new StreamReader(stream);
                while (await lines.ReadLineAsync(cancel) is { } line)
                {
                    // Event streams also carry event:, id:, comment and blank separator lines.
                    // Only data: lines hold the JSON the vendor wants.
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    // "data:" is five characters, and Trim drops the optional space after the
                    // colon. For example, "data: {\"a\":1}" becomes "{\"a\":1}".
                    string data = line[5..].Trim();
                    if (data.Length == 0 || data == "[DONE]") continue;

                    // The document is disposed as soon as onEvent returns. Anything onEvent keeps
                    // from the element must be copied out first.
                    using var doc = JsonDocument.Parse(data);
                    onEvent(doc.RootElement);
                }
            }
            catch (IOException error)
            {
                // A null status makes this read "Couldn't reach OpenAI: the connection was lost
                // while the reply was coming in (...)".
                throw Failed(null, "the connection was lost while the reply was coming in ("
                                   + error.Message + ").");
            }
            catch (JsonException)
            {
                // The status here is a success, so Failed's last arm reads, for example, "OpenAI
                // answered 200: part of its reply couldn't be read."
                throw Failed(response.StatusCode, "part of its reply couldn't be read.");
            }
        }
    }

    // --- attachments, read from disk and made into the data a vendor's API expects ---

    /// <remarks>
    /// A record, on purpose: <see cref="AttachedFiles"/> trims this to the kinds a vendor takes, and
    /// with classes that meant rebuilding the object with <c>new X { Pdf = f.Pdf }</c> — a list the
    /// compiler fills in will silently forget a field the next time one is added. A record copies
    /// whatever it has.
    /// </remarks>
    protected sealed record Attached(string Name, string MediaType, string Data)
    {
        public bool Pdf => MediaType == "application/pdf";
    }

    /// <remarks>
    /// Read eagerly, here, rather than when a vendor builds its message: a file worth 5 MB is 7 MB
    /// of base64 text held in memory, so it's only worth holding while the reply is being fetched,
    /// not for as long as a box might sit unsent.
    /// </remarks>
    protected static IReadOnlyList<Attached> AttachedFiles(AgentAccess access)
    {
        var files = new List<Attached>();
        // Null lists count as empty. Images come first, then documents, and the sent and dropped
        // lists keep that order.
        foreach (var (path, isPdf) in (access.Images ?? []).Select(p => (p, false))
                  .Concat((access.Documents ?? []).Select(p => (p, true))))
        {
            try
            {
                // Base64 turns every 3 bytes into 4 characters, so a 5 MB file becomes about 6.7
                // MB of text.
                files.Add(new Attached(Path.GetFileName(path),
                                       isPdf ? "application/pdf" : Pictures.MediaType(path),
                                       Convert.ToBase64String(File.ReadAllBytes(path))));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Named, because "couldn't open the file" gives nobody a file to check.
                throw new AgentException(Path.GetFileName(path) + " couldn't be read to send: " + error.Message);
            }
        }
        return files;
    }

    /// <summary>
    /// <paramref name="images"/> and <paramref name="pdfs"/> say which kinds this vendor's API takes,
    /// so an answer never silently goes without a photo it was shown.
    /// </summary>
    /// <returns>
    /// What can be sent, and a note to append to the question naming anything that can't be, so
    /// "what does this document say?" doesn't sail past a document the vendor then never opens.
    /// </returns>
    protected (IReadOnlyList<Attached> Sent, string Dropped) Supported(
        IReadOnlyList<Attached> files, bool images, bool pdfs)
    {
        var kept = files.Where(f => f.Pdf ? pdfs : images).ToList();
        // Records compare by value, so a file identical in name, type and data to a kept one is
        // never listed as dropped.
        var dropped = files.Where(f => !kept.Contains(f)).Select(f => f.Name).ToList();
        // With nothing dropped the note is empty, so appending it leaves the question as it was.
        string note = dropped.Count == 0 ? ""
            : "\n\n(Not sent to you, because " + Vendor + " can't take them through ZenrilioAI: "
              + string.Join(", ", dropped) + ". Say so if they matter.)";
        return (kept, note);
    }

    // --- JSON reading, for usage counts, which live at different depths in different vendors ---

    protected static long? Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
}
