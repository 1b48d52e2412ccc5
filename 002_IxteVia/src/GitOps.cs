namespace IxteVia;

/// <summary>One changed path as git status reports it: the path, the old path of a rename or
/// copy, and the index and work tree status letters.</summary>
public sealed record GitChange(string Path, string? OldPath, char Index, char Worktree)
{
    public bool Untracked => Index == '?';

    /// <summary>
    /// Anything but a space or '?' in the index column means something is staged.
    /// </summary>
    public bool Staged => Index is not (' ' or '?');

    /// <summary>Staged, and edited again in the work tree since.</summary>
    public bool LaterEdits => Staged && Worktree != ' ';

    /// <summary>
    /// Two-letter conflict forms: any U, both added (AA), or both deleted (DD).
    /// </summary>
    public bool Conflict => Index == 'U' || Worktree == 'U'
        || (Index == 'A' && Worktree == 'A')
        || (Index == 'D' && Worktree == 'D');

    /// <summary>The change in one word or two.</summary>
    public string What => Untracked ? "new"
        : Conflict ? "conflict"
        : (Staged ? Index : Worktree) switch
        {
            'A' => "new",
            'D' => "deleted",
            'R' => "renamed",
            'C' => "copied",
            'T' => "type changed",
            _ => "changed",
        };

    /// <summary>Every path the change touches; a rename touches its old path too, a copy doesn't.</summary>
    public IReadOnlyList<string> Paths => OldPath is not null && Index != 'C' && Worktree != 'C'
        ? new[] { Path, OldPath }
        : new[] { Path };
}

/// <summary>A git filter: its name, its settings and where they come from.</summary>
public sealed record GitFilter(string Name, IReadOnlyList<string> Settings, IReadOnlyList<string> Origins);

/// <summary>Git's own account of the repository the app works in.</summary>
public sealed record GitState(
    string Repo,
    IReadOnlyList<GitChange> Changes,
    IReadOnlyList<string> Crossing,
    string? Name,
    string? Email,
    IReadOnlyList<string> Runs,
    IReadOnlyList<GitFilter> Filters,
    IReadOnlyDictionary<string, string>? FilterOf,
    string? Fingerprint,
    string? Problem)
{
    /// <summary>The filters that apply to the given changes; all of them when it isn't known
    /// which path uses which.</summary>
    public IReadOnlyList<GitFilter> FiltersFor(IEnumerable<GitChange> changes)
    {
        // Without a path-to-filter map every filter is returned, so callers never miss one that
        // applies.
        if (FilterOf is null) return Filters;
        // Copied to a local so the lambda captures a non-null reference.
        var filterOf = FilterOf;
        // Old paths of renames are looked up too, and paths with no filter are dropped by OfType.
        HashSet<string> used = changes
            .SelectMany(c => c.Paths)
            .Select(p => filterOf.GetValueOrDefault(p))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        return Filters.Where(f => used.Contains(f.Name)).ToList();
    }
}
