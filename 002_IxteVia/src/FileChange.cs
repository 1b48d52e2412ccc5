namespace IxteVia;

/// <summary>
/// One file somebody changed, how it was changed, and the diff of it.
/// </summary>
public sealed record FileChange(string Path, string Kind, string Diff);
