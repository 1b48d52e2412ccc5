using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxteVia;

/// <summary>
/// ZenrilioAI's free taste: a few model choices ZenrilioAI picks on the
/// bill, for someone without a key of her own.
/// </summary>
public static class ZenrilioTaste
{
    /// <summary>Where the functions answer.</summary>
    public const string Server = "https://taste.example/functions/v1";

    /// <summary>The vendor name the taste's models show under.</summary>
    public const string Vendor = "ZenrilioAI's free taste";

    /// <summary>The taste's allowances; the server keeps the counters.</summary>
    public const int Discussions = 3;
    public const int Replies = 60;

    /// <summary>
    /// How many days an answer from the server about a key stands before
    /// the app asks again.
    /// </summary>
    public const int KeyCheckDays = 7;

    /// <summary>
    /// All three taste models share this one choice list.
    /// </summary>
    static readonly ModelChoice[] Free =
    {
        new("taste", "Free taste", "A quick, low-cost model, chosen by ZenrilioAI for the taste.")
    };

    public static IReadOnlyList<MoreAi> Ais { get; } = new[]
    {
        new MoreAi("taste-gpt", "GPT", Vendor, MoreAiFormat.Chat,
            Server + "/zenrilio-taste/gpt", null, "",
            "taste", "taste", Free,
            "Free taste: OpenAI's small GPT model, answered with DalneVia's key.",
            VendorGiven: true),
        new("taste-gemini", "Gemini", Vendor, MoreAiFormat.Chat,
            Server + "/zenrilio-taste/gemini", null, "",
            "taste", "taste", Free,
            "Free taste: Google's Gemini Flash, answered with DalneVia's key.",
            VendorGiven: true),
        new("taste-mistral", "Mistral", Vendor, MoreAiFormat.Chat,
            Server + "/zenrilio-taste/mistral", null, "",
            "taste", "taste", Free,
            "Free taste: Mistral Small, answered with DalneVia's key.",
            VendorGiven: true),
    };

    /// <summary>
    /// The taste's three at <paramref name="fingerprint"/>'s seat. They
    /// use the same engines as any other model, so the sitting and its
    /// referee need nothing of their own.
    /// </summary>
    public static IReadOnlyList<Agent> Agents(
        string fingerprint, HttpMessageHandler? handler = null)
        => Ais.Select(ai => new Agent
        {
            Name = ai.Name,
            Connector = MoreAis.Connector(ai, () => fingerprint, handler),
        }).ToList();

    /// <summary>
    /// How many of this seat's discussions are left, or null when the
    /// server couldn't be asked. Null is not zero: a bad network must not
    /// read as a used-up taste.
    /// </summary>
    public static async Task<int?> LeftAsync(
        string fingerprint, HttpMessageHandler? handler = null,
        CancellationToken cancel = default)
    {
        // Only the client made here gets the 20-second timeout; a client built on a given handler
        // keeps HttpClient's default.
        using var http = handler is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) }
            : new HttpClient(handler);

        using var request = new HttpRequestMessage(HttpMethod.Get, AppInfo.Reached(Server + "/zenrilio-taste"));
        // The fingerprint goes as the bearer token; it is what the server counts this seat's
        // allowance against.
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", fingerprint);

        try
        {
            using var response = await http.SendAsync(request, cancel);
            // Any non-success status is null, not zero, so a server error doesn't read as a
            // used-up taste.
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(cancel);
            using var document = JsonDocument.Parse(json);
            // A missing "left" or one that isn't a 32-bit whole number is also null.
            return document.RootElement.TryGetProperty("left", out var left)
                && left.TryGetInt32(out var n) ? n : null;
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            // A timeout, a dropped network and an unreadable body all end here as null, the same
            // as a refusal.
            return null;
        }
    }

    /// <summary>A key's id: its hash, never the key.</summary>
    public static string KeyId(string key)
    {
        // Whitespace is dropped before hashing, so a key pasted as "AB CD" or with a trailing line
        // break gives the same id as "ABCD".
        var bytes = Encoding.UTF8.GetBytes(new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray()));
        // 32 hash bytes become 64 lowercase hex characters, so the same key always sends the same
        // id.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>The server's answer about a bought key.</summary>
    public enum KeyAnswer
    {
        /// <summary>No answer the app can read: offline, no server, a bad reply.</summary>
        Unknown,

        /// <summary>The key is bought, paid, and its PCs are under the limit.</summary>
        Ok,

        /// <summary>Paid once, since taken back.</summary>
        Refunded,

        /// <summary>Paid, but on more PCs than it covers.</summary>
        TooMany,
    }

    /// <summary>
    /// Checks a key and this PC's fingerprint with the server. Only the
    /// key's hash is sent; the key itself stays here. Any failure is
    /// <see cref="KeyAnswer.Unknown"/>, which the caller must not read as
    /// a refund.
    /// </summary>
    public static async Task<KeyAnswer> CheckKeyAsync(
        string key, string fingerprint,
        HttpMessageHandler? handler = null, CancellationToken cancel = default)
    {
        // A fingerprint of any length but 64 is answered Unknown without asking the server, the
        // same length as the lowercase hex SHA-256 that KeyId gives.
        if (fingerprint.Length != 64) return KeyAnswer.Unknown;

        using var http = handler is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) }
            : new HttpClient(handler);

        using var buffer = new MemoryStream();
        // The writer must be disposed, which flushes it, before the buffer is read; reading
        // earlier could give a short or empty body.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("key", KeyId(key));
            writer.WriteString("device", fingerprint);
            writer.WriteEndObject();
        }
        var body = Encoding.UTF8.GetString(buffer.ToArray());

        try
        {
            using var response = await http.PostAsync(
                AppInfo.Reached(Server + "/zenrilio-key-check"),
                new StringContent(body, Encoding.UTF8, "application/json"),
                cancel);

            // A refusal or server error is Unknown, never Refunded or TooMany, so a bad reply
            // can't take a bought key away.
            if (!response.IsSuccessStatusCode) return KeyAnswer.Unknown;
            return Answer(await response.Content.ReadAsStringAsync(cancel));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both the 20-second timeout and the caller cancelling;
            // either reads as Unknown.
            return KeyAnswer.Unknown;
        }
    }

    /// <summary>Reads the server's answer; anything unreadable is unknown.</summary>
    public static KeyAnswer Answer(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // An answer the app doesn't know, or none at all, is Unknown rather than a refund.
            return document.RootElement.TryGetProperty("answer", out var a) ? a.GetString() switch
            {
                "ok" => KeyAnswer.Ok,
                "refunded" => KeyAnswer.Refunded,
                "too_many" => KeyAnswer.TooMany,
                _ => KeyAnswer.Unknown,
            } : KeyAnswer.Unknown;
        }
        catch (JsonException) { return KeyAnswer.Unknown; }
    }

    /// <summary>
    /// Why a key has stopped counting, in the app's own voice. Empty for
    /// an answer that doesn't turn the app back.
    /// </summary>
    public static string Why(KeyAnswer answer) => answer switch
    {
        KeyAnswer.Refunded =>
            "This key was refunded, so ZenrilioAI is back on the trial. If that's a mistake, write to support@vendor.example.",
        KeyAnswer.TooMany =>
            "This key is in use on more PCs than it covers, so ZenrilioAI is back on the trial here. " +
            "A PC not used for 90 days stops counting; if you've changed PCs, write to support@vendor.example and we'll clear the old ones.",
        _ => "",
    };
}
