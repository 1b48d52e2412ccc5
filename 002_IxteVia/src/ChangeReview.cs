namespace IxteVia;

/// <summary>One reviewer's verdict on one file: whether it is fine, and a note on it if there is one.</summary>
/// <summary>What a reviewer says about one file the editor changed this turn.</summary>
/// <param name="File">The repository path, as the editor wrote it.</param>
/// <param name="Ok">False only for a concern the reviewer is reporting.</param>
/// <param name="Note">One line of explanation; empty when there is nothing to add.</param>
public sealed record FileVerdict(string File, bool Ok, string Note);

/// <summary>One reviewer's verdict on the change actually made: <paramref name="Files"/> its verdict per file,
/// <paramref name="Summary"/> in the reviewer's own words.</summary>
/// <summary>One reviewer's opinion on one turn's worth of file changes.</summary>
/// <param name="Reviewer">The reviewer's short name, as on its lane.</param>
/// <param name="Files">One verdict per file in the asked-about set.</param>
/// <param name="Summary">What the reviewer wants to say about the change as a whole.</param>
/// <param name="Note">The index of the review's line in the transcript; -1 while there is none.</param>
/// <param name="Failed">True when the reviewer could not give an answer at all.</param>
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
