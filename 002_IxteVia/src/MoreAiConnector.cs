namespace IxteVia;

/// <summary>Which protocol a provider expects: each speaks only its own.</summary>
public enum MoreAiFormat { Anthropic, OpenAI }

/// <summary>One assistant reached over its own web API rather than a command-line program.</summary>
public sealed record MoreAi(
    string Id,
    string Name,
    string Vendor,
    MoreAiFormat   Format,
    string Endpoint,
    string? ModelsUrl,
    string KeyPage,
    string Default,
    string? Quick,
    IReadOnlyList<ModelChoice> Models,
    string Note,
    bool Images  = true,
    bool WebSearch = false,
    bool QuickWithoutThinking = false,
    bool StreamUsage = false);
