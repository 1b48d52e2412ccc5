namespace IxteVia;

/// <summary>
/// A decision to add to the decision record. <see cref="Refs"/> says which
/// decisions this one was reached from, by number.
/// </summary>
/// <remarks>
/// <see cref="Final"/> marks a decision that was signed off.
/// </remarks>
public sealed record RecordDecision(string Text, IReadOnlyList<int> Refs, bool Final = false);
