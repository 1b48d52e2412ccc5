namespace IxteVia;

/// <summary>A picture on disk: its bytes, and what it is called.</summary>
/// <remarks>Paths keep the directory the person gave rather than being reduced to a name, so two
/// screenshots both called <c>image.png</c> stay distinguishable.</remarks>
/// <param name="Path">Where it is, as resolved against the directory the prompt was read in.</param>
/// <param name="MediaType">The media type the Messages API is told it is.</param>
/// <param name="Bytes">The encoded picture.</param>
public sealed record Picture(string Path, string MediaType, byte[] Bytes);

internal static class Pictures
{
    /// <summary>The media type a picture is sent under, from its extension alone.</summary>
    /// <remarks>Anything unrecognised is treated as PNG rather than refused.</remarks>
    public static string MediaType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/png"
        };
}
