namespace IxteVia;

/// <summary>
/// Something that can report how it is being authenticated.
/// </summary>
public interface IAuthenticatedConnector
{
    /// <summary>
    /// Null when the connector has no authentication to report.
    /// </summary>
    AiAuthentication? Authentication { get; }
}
