namespace IxteVia;

/// <summary>
/// How an AI with a command-line tool of its own ("Claude" or "Codex") signs in: with the tool's own subscription
/// sign-in, or with the person's API key. The choice itself lives in the program's settings; this holds the key,
/// kept encrypted for this Windows account the way <see cref="GeminiKey"/> keeps the Gemini key, and gives the tool
/// what the chosen method needs. ZenrilioAI never switches from one method to the other by itself.
/// </summary>
public sealed class AiAuthentication
{
    public AiAuthentication(string agent) => Agent = agent;

    /// <summary>"Claude" or "Codex".</summary>
    public string Agent { get; }

    /// <summary>True for the person's API key, false for the tool's own subscription sign-in.</summary>
    public bool UseApiKey { get; set; }

    private bool Claude => Agent == "Claude";

    /// <summary>Whose key it is, in the words: any agent other than Claude uses an OpenAI key.</summary>
    private string Vendor => Claude ? "Anthropic" : "OpenAI";

    /// <summary>How the vendor's keys begin.</summary>
    private string Prefix => Claude ? "sk-ant-" : "sk-";

    private string KeyFile => Path.Combine(AppInfo.Data, Agent.ToLowerInvariant() + "-key.bin");

    /// <summary>The saved key, or null when none is saved or it can't be opened on this account.</summary>
    public string? Key => MoreAiKeys.Read(KeyFile);

    /// <summary>
    /// Encrypts and saves a key. Something that isn't a key of this vendor's throws
    /// <see cref="ArgumentException"/> with words for the person; a storage failure throws what the file or Windows
    /// threw, and leaves the previous key in place.
    /// </summary>
    public void SaveKey(string key)
    {
        key = key.Trim();
        if (key.Length == 0)
            throw new ArgumentException("Paste the key first.");
        if (!key.StartsWith(Prefix, StringComparison.Ordinal) || key.Any(char.IsWhiteSpace))
            throw new ArgumentException($"That isn't an {Vendor} API key: those start with {Prefix} and have no spaces. Copy it again from {Vendor}'s site.");
        MoreAiKeys.Write(KeyFile, key);
    }

    /// <summary>Why the chosen method can't be used, or null when it can.</summary>
    public string? Problem => UseApiKey && Key is null
        ? $"{Agent} is set to use your API key, but none is saved yet: Settings → {Agent} → Add key…"
        : null;

    /// <summary>
    /// The tool's own key variables for its process: the saved key in API-key mode, and otherwise an empty value,
    /// which <see cref="CliRunner"/> takes as "remove", so a key in the person's own environment never stands in for
    /// the subscription. Codex reads <c>CODEX_API_KEY</c> in <c>codex exec</c> and <c>OPENAI_API_KEY</c> elsewhere.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentOverrides()
    {
        var key = UseApiKey ? Key ?? "" : "";
        return Claude
            ? new Dictionary<string, string> { ["ANTHROPIC_API_KEY"] = key }
            : new Dictionary<string, string> { ["CODEX_API_KEY"] = key, ["OPENAI_API_KEY"] = key };
    }

    /// <summary>Gives a process the tool starts (its own sign-in) the same environment as its turns.</summary>
    public void ConfigureEnvironment(ProcessStartInfo start) => CliRunner.SetEnvironment(start, EnvironmentOverrides());

    /// <summary>
    /// Codex told which sign-in it may use, so a missing subscription login never falls back to a stored API key or
    /// the other way round.
    /// </summary>
    public IEnumerable<string> CodexArguments()
    {
        yield return "-c";
        yield return UseApiKey ? "forced_login_method=\"api\"" : "forced_login_method=\"chatgpt\"";
    }

    /// <summary>
    /// Whether the tool's status command says the subscription is signed in: yes, no, or null when its words can't
    /// be read. <c>claude auth status</c> prints JSON (<c>loggedIn</c>, <c>authMethod</c>); <c>codex login status</c>
    /// prints a line. Signed in with an API key is not the subscription.
    /// </summary>
    public bool? SubscriptionStatus(string output, int code)
    {
        if (Claude)
        {
            // Output and errors come joined, so the JSON is read from its first brace to its last.
            int brace = output.IndexOf('{'), end = output.LastIndexOf('}');
            if (brace < 0 || end < brace) return null;
            try
            {
                using var document = JsonDocument.Parse(output[brace..(end + 1)]);
                var root = document.RootElement;
                if (!root.TryGetProperty("loggedIn", out var loggedIn) ||
                    loggedIn.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return null;
                return loggedIn.ValueKind == JsonValueKind.True && CliRunner.Str(root, "authMethod") != "api_key";
            }
            catch (JsonException) { return null; }
        }
        if (output.Contains("Not logged in", StringComparison.OrdinalIgnoreCase)) return false;
        if (code != 0) return null;
        return output.Contains("ChatGPT", StringComparison.OrdinalIgnoreCase) ? true
            : output.Contains("API key", StringComparison.OrdinalIgnoreCase) ? false
            : null;
    }

    /// <summary>
    /// The tool refused the sign-in: with an API key, the key is named as the thing to fix; with the subscription,
    /// the person is asked to sign in again (<see cref="SignIn.Needed"/>).
    /// </summary>
    public Exception Rejected(string detail) => UseApiKey
        ? new AgentException($"{Vendor} didn't accept the API key saved for {Agent}. Check it, or replace it: Settings → {Agent} → Replace key…" +
                             $"\n\nDetails: {CliRunner.Short(CliRunner.Tail(detail, 3), 300)}")
        : SignIn.Needed(Agent, detail);

    /// <summary>Variables in Claude Code's settings that decide which account or address its requests use.</summary>
    private static readonly string[] Overriding =
    [
        "ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN", "ANTHROPIC_BASE_URL",
        "CLAUDE_CODE_USE_BEDROCK", "CLAUDE_CODE_USE_VERTEX", "CLAUDE_CODE_USE_FOUNDRY",
    ];

    /// <summary>The cloud providers Claude Code can be set to go through instead of Anthropic.</summary>
    private static readonly (string Variable, string Cloud)[] Clouds =
    [
        ("CLAUDE_CODE_USE_BEDROCK", "Amazon Bedrock"),
        ("CLAUDE_CODE_USE_VERTEX", "Google Vertex AI"),
        ("CLAUDE_CODE_USE_FOUNDRY", "Microsoft Foundry"),
    ];

    /// <summary>
    /// Claude Code applies the <c>env</c> of the folder's own settings (<c>.claude\settings.json</c>,
    /// <c>.claude\settings.local.json</c>) over the environment it is given, so a key or address set there is used
    /// instead of the saved key. Null when neither sets one, and always for Codex.
    /// </summary>
    public string? ClaudeSettingsWarning(string folder)
    {
        if (!Claude) return null;
        foreach (var name in new[] { "settings.json", "settings.local.json" })
        {
            var file = Path.Combine(folder, ".claude", name);
            if (Settings(file) is not { } settings) continue;
            var set = Overriding.Where(v => settings.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Object &&
                                            env.TryGetProperty(v, out _)).ToList();
            if (set.Count > 0)
                return $"This folder's Claude settings ({Path.Combine(".claude", name)}) set {string.Join(", ", set)}, which Claude Code uses " +
                       "instead of what ZenrilioAI gives it: your API key may not be the one used, or may be sent elsewhere.";
        }
        return null;
    }

    /// <summary>Where an organisation's managed settings for Claude Code are kept on this system.</summary>
    private static string ManagedSettings =>
        OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClaudeCode", "managed-settings.json")
        : OperatingSystem.IsMacOS() ? "/Library/Application Support/ClaudeCode/managed-settings.json"
        : "/etc/claude-code/managed-settings.json";

    /// <summary>
    /// A set-up on this PC that decides Claude Code's connection whatever is chosen here: a cloud provider in the
    /// environment or in the managed settings, or managed settings that force a sign-in method or supply a key of
    /// their own. Judged for the method chosen now. Null when there is none, and always for Codex.
    /// </summary>
    public string? ClaudeManagedWarning()
    {
        if (!Claude) return null;
        var managed = Settings(ManagedSettings);
        foreach (var (variable, cloud) in Clouds)
        {
            var inManaged = managed is { } m && m.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Object &&
                            env.TryGetProperty(variable, out _);
            if (inManaged || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                return $"Claude Code on this PC is set up to go through {cloud} ({variable}), so that account is used and billed, " +
                       "whichever sign-in method is chosen here.";
        }
        if (managed is not { } rules) return null;
        var forced = CliRunner.Str(rules, "forceLoginMethod");
        if (UseApiKey && forced == "claudeai")
            return "Your organisation's Claude Code settings on this PC only allow Claude.ai sign-in, so your API key won't be used.";
        if (!UseApiKey && forced == "console")
            return "Your organisation's Claude Code settings on this PC only allow Anthropic Console sign-in, which is billed as API usage, not your subscription.";
        // A key helper comes after an API key but before the subscription sign-in.
        if (!UseApiKey && CliRunner.Str(rules, "apiKeyHelper") is { Length: > 0 })
            return "Your organisation's Claude Code settings on this PC supply a key of their own (apiKeyHelper), which Claude Code uses instead of your subscription.";
        return null;
    }

    /// <summary>A Claude settings file, or null when it isn't there or can't be read.</summary>
    private static JsonElement? Settings(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(file),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
