/*
 * Holds the settings for one analysis; names are hidden unless a caller turns that off.
 */
namespace IxteVia.Analysis;

public sealed record AnalysisRequest(
    AnalysisType         Type,
    AnalysisScope        Scope,
    AnalysisDepth        Depth,
    bool                 HideNames     = true,
    IReadOnlyList<string>? SelectedIds = null,
    string?              QuestionId    = null);
