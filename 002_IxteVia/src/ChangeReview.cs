namespace IxteVia;

/// <summary>One reviewer's verdict on one file: whether it is fine, and a note on it if there is one.</summary>
public sealed record FileVerdict(string File, bool Ok, string? Note);

/// <summary>One reviewer's verdict on the change actually made: <paramref name="Files"/> its verdict per file,
/// <paramref name="Summary"/> in the reviewer's own words.</summary>
public sealed record ReviewResult(string Reviewer, IReadOnlyList<FileVerdict> Files, string Summary, int Note,
    bool Failed = false);

/// <summary>A change one AI made, who is to review it, and the reviews given so far.</summary>
public sealed record ChangeReview(string Editor, DateTime At, IReadOnlyList<FileChange> Files, IReadOnlyList<string> Reviewers,
    IReadOnlyList<ReviewResult> Reviews)
{
    /// <summary>The turn this change belongs to, if any.</summary>
    public TurnRecord? Turn { get; init; }

    /// <summary>Whether this change has been reviewed; true unless set otherwise.</summary>
    public bool Reviewed { get; init; } = true;

    /// <summary>
    /// This counts reviews, not which reviewers gave them, so two reviews from one reviewer count
    /// toward the total as well.
    /// </summary>
    public bool Pending => Reviews.Count < Reviewers.Count;

    /// <summary>A reviewer failed, or some reviewer found a file that is not OK.</summary>
    public bool Concerns => Reviews.Any(r => r.Failed || r.Files.Any(f => !f.Ok));
}
