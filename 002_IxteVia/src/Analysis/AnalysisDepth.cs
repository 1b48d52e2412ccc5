using System.Text.Json.Serialization;

namespace IxteVia.Analysis;

/// <summary>How deep the analysis goes. Sent as its word, never a number.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AnalysisDepth>))]
public enum AnalysisDepth
{
    /// <summary>The ordinary depth.</summary>
    Standard,

    /// <summary>Deeper than the ordinary depth.</summary>
    Deep,

    /// <summary>As deep as the answers support.</summary>
    Exhaustive,
}
