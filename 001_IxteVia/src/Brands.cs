namespace IxteVia;

/// <summary>The brand marks the mention bar puts on its buttons, the way the messages draw them.</summary>
static class Brands
{
    /// <summary>What is drawn, keyed by resource name; null where there is no picture.</summary>
    private static readonly Dictionary<string, string?> Uris = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The agent's brand mark as a data: URI, or null when it has none.</summary>
    public static string? DataUri(string agent)
    {
        // The match is by name prefix, ignoring case, so model variants share one mark. Unknown
        // names get none.
        string? file = agent.StartsWith("Claude", StringComparison.OrdinalIgnoreCase) ? "claude"
            : agent.StartsWith("Codex", StringComparison.OrdinalIgnoreCase) ? "chatgpt"
            : agent.StartsWith("Gemini", StringComparison.OrdinalIgnoreCase) ? "gemini"
            : agent.StartsWith("Grok", StringComparison.OrdinalIgnoreCase) ? "grok"
            : agent.StartsWith("Perplexity", StringComparison.OrdinalIgnoreCase) ? "perplexity"
            : agent.StartsWith("DeepSeek", StringComparison.OrdinalIgnoreCase) ? "deepseek"
            : agent.StartsWith("Mistral", StringComparison.OrdinalIgnoreCase) ? "mistral"
            : null;
        if (file is null) return null;
        // A per-theme image is used when one is embedded; otherwise the plain one is used for both
        // themes.
        string themed = file + "-" + (Palette.Current.Dark ? "dark" : "light");     // a mark may have a version per theme
        string resource = typeof(Brands).Assembly.GetManifestResourceInfo("Brands." + themed + ".png") is not null
            ? themed : file;
        // Results are cached by resource name, and so are misses stored as null, so each PNG is
        // read and encoded at most once.
        if (Uris.TryGetValue(resource, out string? uri)) return uri;
        using Stream? png = typeof(Brands).Assembly.GetManifestResourceStream("Brands." + resource + ".png");
        if (png is null) return Uris[resource] = null;
        using var bytes = new MemoryStream();
        png.CopyTo(bytes);
        return Uris[resource] = "data:image/png;base64," + Convert.ToBase64String(bytes.ToArray());
    }
}
