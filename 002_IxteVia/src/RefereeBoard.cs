namespace IxteVia;

/// <summary>One line on the board, with the references it rests on.</summary>
public sealed record BoardLine(string Text, IReadOnlyList<int> Refs);

/// <summary>What one participant holds, with the references it rests on.</summary>
public sealed record BoardPosition(string Who, string Text, IReadOnlyList<int> Refs);

/// <summary>A question waiting for the user: its options, the recommended one and its references.</summary>
public sealed record BoardDecision(
    string Question, IReadOnlyList<string> Options, int Recommended, IReadOnlyList<int> Refs);

/// <summary>
/// Where a sitting stood when the referee last finished a round: what is on
/// the table, each position, what is agreed, what is disputed, and the
/// decisions waiting for the user.
/// </summary>
public sealed record RefereeBoard(
    string Referee,
    DateTime At,
    int UpTo,
    string OnTheTable,
    IReadOnlyList<BoardPosition> Positions,
    IReadOnlyList<BoardLine> Agreed,
    IReadOnlyList<BoardLine> Disputed,
    IReadOnlyList<BoardDecision> Waiting);
