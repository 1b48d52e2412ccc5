namespace IxteVia;

/// <summary>One item of the rail: what it does (<paramref name="Act"/>, the click's name), its
/// words, its tip and help line, whether it can be used now, a badge with its kind ("accent" or
/// "warn") and whether its page is the one open.</summary>
internal sealed record RailItem(string Act, string Text, string Tip, string Help, bool Enabled,
                                string? Badge = null, string? Kind = null, bool Current = false);
