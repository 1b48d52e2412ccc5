namespace IxteVia;

/// <summary>One model a voice can be pointed at - its <paramref name="Id"/>, a <paramref name="Name"/> and an explanation.</summary>
public sealed record ModelChoice(string Id, string Name, string Tip);
