namespace IxteVia;

/// <summary>One assistant reached over its own web API rather than a command-line program.</summary>
/// A service QuaveRio can talk to that isn't one of the four built-in ones. Each is an API address, a key and a model name, so a new one is
/// a few lines of configuration rather than another connection path. The built-in four keep their own paths.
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
    bool StreamUsage = false,
    bool VendorGiven = false);
