using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxteVia;

/// <summary>
/// The program's wording, model names and links, kept as data rather than in the code. The copy
/// built into the program (<c>content.json</c>) is replaced by a newer signed update when one has
/// been fetched, and the user's own <c>content.json</c> is layered on top.
/// </summary>
public sealed class Content
{
    public int Version { get; private init; }

    public string LatestVersion { get; private init; } = "0.0.0";
    public string LatestPage { get; private init; } = "";
    public string LatestNotes { get; private init; } = "";
    public string Notice { get; private init; } = "";

    public string GeminiKeyPage { get; private init; } = "";
    public string Website { get; private init; } = "";

    public string GeminiDefault { get; private init; } = "flash";
    public string GeminiQuick { get; private init; } = "flash-lite";
    public IReadOnlyList<ContentModel> GeminiModels { get; private init; } = [];

    public string ClaudeQuick { get; private init; } = "haiku";

    public string AboutTitle { get; private init; } = "";
    public string AboutSubtitle { get; private init; } = "";
    public IReadOnlyList<ContentCard> AboutCards { get; private init; } = [];
    public string AboutFooter { get; private init; } = "";
    public IReadOnlyList<ContentPlace> ClaudePlaces { get; private init; } = [];
    public IReadOnlyList<ContentPlace> CodexPlaces { get; private init; } = [];

    public string CancelButton { get; private init; } = "";
    public string CheckAndSaveButton { get; private init; } = "";
    public string GeminiKeyAddTitle { get; private init; } = "";
    public string GeminiKeyReplaceTitle { get; private init; } = "";
    public string GeminiKeyStepGoogle { get; private init; } = "";
    public string GeminiKeyInstruction { get; private init; } = "";
    public string GeminiKeyStepPaste { get; private init; } = "";
    public string GeminiKeyPrivacy { get; private init; } = "";

    /// <summary>Where this content came from: built in, updated, and/or with the user's changes.</summary>
    public string Source { get; private init; } = "built in";

    private JsonObject? More { get; init; }

    /// <summary>The extra AIs as built, with any changes from the content's "more" section laid over them.</summary>
    public IReadOnlyList<MoreAi> MoreAis(IReadOnlyList<MoreAi> built)
        => built.Select(ai =>
        {
            // An AI with no entry under "more" is returned exactly as built.
            if (More?[ai.Id] is not JsonObject o) return ai;
            // Entries without both an id and a name are dropped; if none remain, the built list is
            // kept rather than emptied.
            var models = (o["models"] as JsonArray)?.OfType<JsonObject>()
                .Select(x => new ModelChoice(NonEmptyOr(x["id"], ""), NonEmptyOr(x["name"], ""), NonEmptyOr(x["tip"], "")))
                .Where(x => x.Id.Length > 0 && x.Name.Length > 0).ToList() ?? [];
            var list = models.Count > 0 ? models : ai.Models;
            // A default that names no model in the final list falls back to the first one, so an
            // override can't select a missing model. This assumes the built list is never empty.
            var standard = NonEmptyOr(o["default"], ai.Default);
            return ai with
            {
                Models = list,
                Default = list.Any(x => x.Id == standard) ? standard : list[0].Id,
                Quick = NonEmptyOr(o["quick"], ai.Quick),
                KeyPage = NonEmptyOr(o["keyPage"], ai.KeyPage),
            };
        }).ToList();

    public string GeminiName(string id) => GeminiModels.FirstOrDefault(m => m.Id == id)?.Name ?? id;

    /// <summary>True when the content names a newer version than the given one. A parse that
    /// fails is simply "no".</summary>
    public bool NewerVersion(string current)
        => System.Version.TryParse(LatestVersion, out var latest) && System.Version.TryParse(current, out var now) && latest > now;

    /// <summary>The signed update fetched by <see cref="ContentUpdates"/>: it replaces the built-in
    /// content while its version is newer, and <see cref="OverrideFile"/> applies changes on top.</summary>
    public static string UpdateFile => Path.Combine(AppInfo.Data, "content-update.json");

    public static string OverrideFile => Path.Combine(AppInfo.Data, "content.json");

    /// <summary>0 when there is no number to read.</summary>
    internal static int Int(JsonNode? node) => node is JsonValue v && v.TryGetValue(out int n) ? n : 0;

    /// <summary>
    /// Loaded on first use; Reload swaps in a fresh instance and tells listeners, so holders of the
    /// old instance must re-read Current.
    /// </summary>
    private static Content? _current;
    public static Content Current => _current ??= Load();
    public static event Action? Changed;
    public static void Reload()
    {
        _current = Load();
        Changed?.Invoke();
    }

    /// <summary>The version of the content built into the program.</summary>
    public static int BuiltInVersion => Int(Built()["version"]);
    private static JsonObject Built()
    {
        // The resource must be embedded under the exact name "content.json"; without it nothing
        // can load.
        using var s = typeof(Content).Assembly.GetManifestResourceStream("content.json")
                      ?? throw new InvalidOperationException("QuaveRio's built-in content is missing.");
        return JsonNode.Parse(s)!.AsObject();
    }

    private static Content Load()
    {
        var j = Built();
        var source = "built in";

        // The verified update is merged over the built-in content only while it is newer.
        var inApp = ContentUpdates.Verified(UpdateFile);
        // Versions are compared as whole numbers; an update whose version is equal or lower, or
        // unreadable (read as 0), is ignored, so a newer build of the program wins over an old
        // download.
        if (inApp is not null && Int(inApp["version"]) > Int(j["version"]))
        {
            Merge(j, inApp);
            source = $"updated (version {j["version"]})";
        }

        // A broken override file never stops loading: it is skipped, and the reason is kept in
        // OverrideProblem for the user to see.
        string? problem = null;
        try
        {
            if (File.Exists(OverrideFile))
            {
                // Merge happens in place on the same object, so if it throws partway, keys already
                // merged stay in; only the source label is left without "your changes".
                // A file holding only null parses to no node at all, and is left out like any other
                // that isn't an object.
                Merge(j, (JsonNode.Parse(File.ReadAllText(OverrideFile))
                          ?? throw new JsonException("It holds null, not an object.")).AsObject());
                source += " + your changes";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            problem = "Your content.json was left out: " + ex.Message;
        }

        return From(j, source, problem);
    }

    /// <summary>Why the user's content.json was left out, or null when it wasn't.</summary>
    public string? OverrideProblem { get; private init; }

    /// <summary>Layers a JSON object over another: nested objects are merged key by key, anything
    /// else replaces what was there.</summary>
    private static void Merge(JsonObject into, JsonObject layer)
    {
        // The layer is copied to a list first and each node deep-cloned, so the layer's nodes are
        // never moved into the target and keep their own parent.
        foreach (var (key, node) in layer.ToList())
        {
            // Only object meets object merges; an array or value replaces whole, so an override of
            // "models" must give the full list.
            if (node is JsonObject childLayer && into[key] is JsonObject childInto)
                Merge(childInto, childLayer);
            else
                into[key] = node?.DeepClone();
        }
    }

    private static Content From(JsonObject j, string source, string? problem)
    {
        // Models missing an id or name are dropped; an empty result gets a single "Flash" model so
        // GeminiDefault and models[0] always have something.
        var models = (j["gemini"]?["models"] as JsonArray)?.OfType<JsonObject>()
            .Select(x => new ContentModel(StringOr(x["id"]), StringOr(x["name"]), StringOr(x["tip"])))
            .Where(x => x.Id.Length > 0 && x.Name.Length > 0).ToList() ?? [];
        if (models.Count == 0) models.Add(new ContentModel("flash", "Flash", ""));
        return new Content
        {
            Version = Int(j["version"]),
            LatestVersion = StringOr(j["latest"]?["version"], "0.0.0"),
            LatestPage = StringOr(j["latest"]?["page"]),
            LatestNotes = StringOr(j["latest"]?["notes"]),
            Notice = StringOr(j["notice"]),
            GeminiKeyPage = StringOr(j["links"]?["geminiKeyPage"], "https://aistudio.google.com/apikey"),
            Website = StringOr(j["links"]?["website"], "https://symposium.example/"),
            GeminiDefault = models.Any(x => x.Id == StringOr(j["gemini"]?["default"]))
                ? StringOr(j["gemini"]?["default"]) : models[0].Id,
            GeminiQuick = StringOr(j["gemini"]?["quick"], "flash-lite"),
            GeminiModels = models,
            ClaudeQuick = StringOr(j["claude"]?["quick"], "haiku"),
            AboutTitle = StringOr(j["about"]?["title"]),
            AboutSubtitle = StringOr(j["about"]?["subtitle"]),
            AboutCards = (j["about"]?["cards"] as JsonArray)?.OfType<JsonObject>()
                .Select(x => new ContentCard(StringOr(x["title"]), StringOr(x["text"]))).ToArray() ?? [],
            AboutFooter = StringOr(j["about"]?["footer"]),
            ClaudePlaces = Places(j["tools"]?["claude"]),
            CodexPlaces = Places(j["tools"]?["codex"]),
            CancelButton = StringOr(j["words"]?["cancel"], "Cancel"),
            CheckAndSaveButton = StringOr(j["words"]?["checkAndSave"], "Check and save"),
            GeminiKeyAddTitle = StringOr(j["words"]?["geminiKeyAddTitle"]),
            GeminiKeyReplaceTitle = StringOr(j["words"]?["geminiKeyReplaceTitle"]),
            GeminiKeyStepGoogle = StringOr(j["words"]?["geminiKeyStepGoogle"]),
            GeminiKeyInstruction = StringOr(j["words"]?["geminiKeyInstruction"]),
            GeminiKeyStepPaste = StringOr(j["words"]?["geminiKeyStepPaste"]),
            GeminiKeyPrivacy = StringOr(j["words"]?["geminiKeyPrivacy"]),
            More = (j["more"]?.DeepClone()) as JsonObject,
            Source = source,
            OverrideProblem = problem,
        };
    }

    /// <summary>
    /// Reads a string value; a missing node, a non-string or a JSON null gives the fallback, but an
    /// empty string is kept as it is.
    /// </summary>
    internal static string StringOr(JsonNode? n, string fallback = "")
        => n is JsonValue v && v.TryGetValue(out string? s) ? s : fallback;

    /// <summary>
    /// Tool places need both a root and a path; incomplete entries are left out.
    /// </summary>
    internal static IReadOnlyList<ContentPlace> Places(JsonNode? list)
        => (list as JsonArray)?.OfType<JsonObject>()
               .Select(p => new ContentPlace(StringOr(p["root"]), StringOr(p["path"])))
               .Where(p => p.Root.Length > 0 && p.Path.Length > 0).ToArray() ?? [];

    /// <summary>A string only when there is one that isn't empty; otherwise the fallback.</summary>
    internal static string NonEmptyOr(JsonNode? n, string fallback)
        => n is JsonValue v && v.TryGetValue(out string? text) && text.Length > 0 ? text : fallback;
}

/// <summary>Fetching and verifying the signed content update published on the website.</summary>
public static class ContentUpdates
{
    /// <summary>The SPKI public key the published content is signed with. An empty key switches
    /// updates off.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESgODTmYuz7Ok45YKcxtzuEAnIYic+jIm0vqsKIDeD6EJGy9ZTu0YnFtHIqR4FvwSD650g2cd/FPncqhUWVPjVA==";

    public const string Address = "https://symposium.example/updates/content.json";

    public static bool Enabled => PublicKey.Length > 0;

    /// <summary>
    /// The AppData copy, but only when its signature checks out and it can be read; otherwise null,
    /// so an unreadable or damaged file is simply ignored.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject? Verified(string file)
    {
        try
        {
            // Both the file and its .sig must exist; either missing means the update is not used.
            if (!Enabled || !File.Exists(file) || !File.Exists(file + ".sig")) return null;
            var content = File.ReadAllBytes(file);
            // The signature covers the raw bytes as stored, so the file is parsed only after it
            // verifies and must not be rewritten or reformatted.
            return Valid(content, File.ReadAllText(file + ".sig"))
                ? System.Text.Json.Nodes.JsonNode.Parse(content)?.AsObject() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException or InvalidOperationException
                                       or FormatException)
        { return null; }
    }

    private static bool Valid(byte[] content, string signature)
    {
        // net48 has no ImportSubjectPublicKeyInfo: BouncyCastle reads the SPKI key and checks the
        // signature in the same IEEE P1363 (r||s) form that ECDsa.VerifyData takes. Base64 that
        // doesn't decode throws FormatException, which Verified and CheckAsync catch.
        var key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(PublicKey));
        var signed = Convert.FromBase64String(signature.Trim());
        var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, key);
        verifier.BlockUpdate(content, 0, content.Length);
        // A signature of the wrong length is no signature, as for ECDsa.VerifyData.
        try { return verifier.VerifySignature(signed); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Fetches the signed content and, when it is newer than what the program has, keeps it
    /// in AppData and reloads the content. Says what happened.</summary>
    public static async Task<string> CheckAsync(CancellationToken cancel = default)
    {
        if (!Enabled) return "Updates from symposium.example aren't switched on in this copy yet.";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var bytes = await http.GetByteArrayAsync(AppInfo.Reached(Address), cancel);
            // The signature is fetched separately and must match these exact bytes.
            var signature = await http.GetStringAsync(AppInfo.Reached(Address + ".sig"), cancel);

            if (!Valid(bytes, signature))
                return "The update on symposium.example isn't signed by DalneVia, so it was ignored.";

            var incoming = Content.Int(System.Text.Json.Nodes.JsonNode.Parse(bytes)?["version"]);
            // Compared against the higher of the built-in and any verified saved update, so a
            // download is only kept when it would actually be used by Load.
            var current = Math.Max(Content.BuiltInVersion, Content.Int(Verified(Content.UpdateFile)?["version"]));
            if (incoming <= current) return "Up to date.";

            Directory.CreateDirectory(AppInfo.Data);
            // The content is written before its signature; a failure between the two leaves a pair
            // that fails verification, which Verified then ignores.
            await File.WriteAllBytesAsync(Content.UpdateFile, bytes, cancel);
            await File.WriteAllTextAsync(Content.UpdateFile + ".sig", signature.Trim(), cancel);
            // Reload rebuilds Current from disk, which verifies the files just written again.
            Content.Reload();
            return $"Updated to content version {incoming}.";
        }
        // Disk errors while saving the update are reported the same way as network errors.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or System.Text.Json.JsonException or InvalidOperationException or FormatException
                                       or System.Security.Cryptography.CryptographicException
                                       or IOException or UnauthorizedAccessException)
        { return "Couldn't check symposium.example just now. QuaveRio carries on with what it has."; }
    }
}
