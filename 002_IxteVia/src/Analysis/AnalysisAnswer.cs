namespace IxteVia.Analysis;

/// <summary>One provider's answer as the judge reads it, with how many images or charts it could not capture as text.</summary>
public sealed record AnalysisAnswer(string Provider, string Text, int UncapturedMedia = 0);
