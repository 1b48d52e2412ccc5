namespace IxteVia;

/// <summary>
/// Selects the request and response shape used with the endpoint.
/// </summary>
/// <remarks>Which protocol a provider expects: each speaks only its own.</remarks>
public enum MoreAiFormat { Responses, Chat }
