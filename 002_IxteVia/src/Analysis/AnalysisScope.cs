using System.Text.Json.Serialization;

namespace IxteVia.Analysis;

/// <summary>Which answers the synthesis reconciles.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AnalysisScope>))]
public enum AnalysisScope
{
    /// <summary>Compare the assistants' opening answers.</summary>
    OpeningAnswers,

    /// <summary>Compare the selected assistant answers.</summary>
    Selected,

    /// <summary>Weigh the whole discussion.</summary>
    WholeDiscussion,
}
