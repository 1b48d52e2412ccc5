namespace IxteVia;

/// <summary>
/// Commits the project's changes: the changed files of the repository, the ones to commit ticked,
/// and a message. Only the ticked files go into the commit; whatever else was staged stays as it was.
/// What the commit would run besides (hooks, signing, filters) is said before it happens.
/// </summary>
internal sealed class CommitForm : Form
{
    private readonly string _git, _folder;
    private readonly IReadOnlyList<string> _repos;
    private readonly Palette _p = Palette.Current;
    private readonly List<string> _notes = new();

    private readonly ComboBox _repo;
    private readonly CheckedListBox _changes;
    private readonly Label _status, _runs;
    private readonly TextBox _message;
    private readonly Button _commit;
    private GitState? _state;

    /// <summary>What happened, one line each, for the transcript.</summary>
    public IReadOnlyList<string> Notes => _notes;

    public CommitForm(string git, IReadOnlyList<string> repos, string folder)
    {
        _git = git;
        _repos = repos;
        _folder = folder;
        Text = "Commit";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(860, 680);
        MinimumSize = new Size(620, 480);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label
        {
            Text = $"The changed files in {folder}. Tick the ones to commit and write the message. Only the ticked files are committed; "
                   + "anything else you had staged stays as it was.",
            AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 8),
        });

        // One repository shows as a line; several can be switched between.
        _repo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = _p.Surface, ForeColor = _p.Text, Width = 820, Margin = new Padding(0, 0, 0, 6) };
        _repo.Items.AddRange(repos.Cast<object>().ToArray());
        _repo.Enabled = repos.Count > 1;
        _repo.SelectedIndexChanged += async (_, _) => await LoadAsync();
        layout.Controls.Add(_repo);

        // Item order matches _state.Changes, so a checked index maps straight back to its change.
        _changes = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, IntegralHeight = false, HorizontalScrollbar = true };
        // ItemCheck fires before the tick changes, so the list is read again once it has.
        _changes.ItemCheck += (_, _) => BeginInvoke(new Action(ShowRuns));
        layout.Controls.Add(_changes);

        _status = new Label { AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = _p.Muted, Margin = new Padding(0, 4, 0, 0) };
        layout.Controls.Add(_status);
        _runs = new Label { AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = _p.WarningText, Margin = new Padding(0, 4, 0, 0) };
        layout.Controls.Add(_runs);

        layout.Controls.Add(new Label { Text = "The commit message: the first line says what changed.", AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 8, 0, 2) });
        _message = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text,
        };
        layout.Controls.Add(_message);

        var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 8, 0, 0) };
        var close = _p.Button("Close", accent: false);
        close.DialogResult = DialogResult.Cancel;
        _commit = _p.Button("Commit", accent: true);
        _commit.Enabled = false;
        _commit.Click += async (_, _) => await CommitAsync();
        buttons.Controls.AddRange(new Control[] { close, _commit });
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        CancelButton = close;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        // Selecting the first repository reads its state.
        Shown += (_, _) => { if (repos.Count > 0) _repo.SelectedIndex = 0; };
    }

    private string Repo => _repos[Math.Max(0, _repo.SelectedIndex)];

    private IReadOnlyList<GitChange> Ticked =>
        _state is null ? Array.Empty<GitChange>() : _changes.CheckedIndices.Cast<int>().Select(i => _state.Changes[i]).ToList();

    /// <summary>Reads the repository again and lists its changes, every one ticked.</summary>
    private async Task LoadAsync()
    {
        _commit.Enabled = false;
        _status.Text = "Reading " + Repo + "…";
        _state = await Git.LoadAsync(_git, Repo, _folder);
        _changes.Items.Clear();
        foreach (var c in _state.Changes)
            _changes.Items.Add($"{c.What,-9} {c.Path}{(c.OldPath is null ? "" : "  (was " + c.OldPath + ")")}"
                               + (c.LaterEdits ? "  (staged, and edited again since)" : ""), true);
        var lines = new List<string>();
        lines.Add(_state.Changes.Count == 0 ? "Nothing to commit in this folder." : $"{_state.Changes.Count} changed file{(_state.Changes.Count == 1 ? "" : "s")}.");
        if (_state.Crossing.Count > 0)
            lines.Add("Reaching outside the project folder, so not committed from here: " + string.Join(", ", _state.Crossing) + ".");
        lines.Add(_state.Name is null || _state.Email is null
            ? "git has no name or e-mail to commit under (user.name, user.email), so the commit will be refused until it has."
            : $"Committed as {_state.Name} <{_state.Email}>.");
        _status.Text = string.Join("\n", lines);
        ShowRuns();
    }

    /// <summary>What the commit would run besides writing it, or the problem that stops it.</summary>
    private void ShowRuns()
    {
        if (_state is null) return;
        var ticked = Ticked;
        var runs = _state.Runs.Concat(_state.FiltersFor(ticked).Select(f => $"filter \"{f.Name}\": {string.Join("; ", f.Settings)}")).ToList();
        _runs.Text = _state.Problem ?? (runs.Count == 0 ? "" : "Committing also runs these, with your own permissions:\n" + string.Join("\n", runs));
        _commit.Enabled = _state.Problem is null && ticked.Count > 0;
    }

    private async Task CommitAsync()
    {
        if (_state is null) return;
        var message = _message.Text.Replace("\r\n", "\n").Trim();
        if (message.Length == 0)
        {
            MessageBox.Show(this, "Write the commit message first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var chosen = Ticked;
        var seen = _state.Fingerprint;
        _commit.Enabled = false;
        // The files, the index or the hooks may have changed while the list was up; then the list is
        // read again and nothing is committed until it has been looked at.
        var now = await Git.LoadAsync(_git, Repo, _folder);
        if (now.Fingerprint != seen)
        {
            await LoadAsync();
            MessageBox.Show(this, "Something changed in the repository since this list was made. It has been read again: check it, then Commit.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var (hash, error) = await Git.CommitAsync(_git, Repo, _folder, chosen, message);
        if (hash is null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            await LoadAsync();
            return;
        }
        _notes.Add($"Committed {hash} in {Repo} ({chosen.Count} file{(chosen.Count == 1 ? "" : "s")}): {message.Split('\n')[0]}");
        _message.Text = "";
        // With one repository the job is done; with several, the others may still have changes.
        if (_repos.Count == 1) { DialogResult = DialogResult.OK; return; }
        await LoadAsync();
        _status.Text = $"Committed {hash}.\n" + _status.Text;
    }
}
