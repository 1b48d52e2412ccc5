using System.Text.Json;

namespace IxteVia;

/// <summary>How many of the free trial discussions have been used, how many are left, and whether this discussion is one of them.</summary>
public sealed record TrialStatus(bool Bought, int Used, int Left, bool ThisOneCounts)
{
    /// <summary>The sentence to show when there's nothing left to try; null while there still is.</summary>
    public string? Blocked => !Bought && !ThisOneCounts && Left <= 0
        ? $"You've used ZenrilioAI's {ZenrilioTrial.Discussions} trial discussions. Your discussions stay here to read, and the trial ones can carry on. " +
          $"To start new ones, buy ZenrilioAI ($4.99, once) at {ZenrilioTrial.BuyPage}, then Settings → ZenrilioAI licence → Enter key."
        : null;
}

/// <summary>
/// The trial caps: 5 discussions and 3 hand-offs a discussion, with buying ZenrilioAI lifting both.
/// </summary>
public static class ZenrilioTrial
{
    /// <summary>
    /// A discussion counts once its id is in the counted set; a counted discussion can carry on
    /// after the five are used, so Left reaching 0 blocks only new ones.
    /// </summary>
    public const int Discussions = 5;
    /// <summary>
    /// Buying lifts this cap entirely: HandOffLimit returns the chosen number unchanged, so 10
    /// chosen gives 10 when bought and 3 otherwise.
    /// </summary>
    public const int HandOffs = 3;

    /// <summary>The page the "buy it" links open.</summary>
    public const string BuyPage = "https://zenrilioai.example/buy/";

    /// <summary>Counts the discussions that have used the trial, and whether this discussion is among them.</summary>
    public static TrialStatus Evaluate(bool bought, IReadOnlyCollection<string> counted, string? discussion) =>
        new(bought, counted.Count, Math.Max(0, Discussions - counted.Count),
            counted.Contains(discussion, StringComparer.OrdinalIgnoreCase));

    /// <summary>How many hand-offs may be used: at most the trial's cap, or however many are chosen once ZenrilioAI is bought.</summary>
    public static int HandOffLimit(bool bought, int chosen) => bought ? chosen : Math.Min(chosen, HandOffs);
}
