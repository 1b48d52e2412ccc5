namespace IxteVia;

/// <summary>
/// The editor's latest changes, file by file: what the second opinion said about each one, and
/// its diff.
/// </summary>
internal sealed class ChangesForm : Form
{
    private readonly ChangeReview _review;
    private readonly Palette _p = Palette.Current;
    private readonly ListBox _files;
    private readonly Label _verdicts;
    private readonly TextBox _diff;

    public ChangesForm(ChangeReview review)
    {
        _review = review;
        Text = "Changes";
        Font = new Font("Segoe UI", 10f);
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(Math.Min(1120, area.Width * 9 / 10), Math.Min(800, area.Height * 9 / 10));
        MinimumSize = new Size(700, 460);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(14, 10, 14, 10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var intro = new Label
        {
            Text = $"{review.Editor} changed {review.Files.Count} file{(review.Files.Count == 1 ? "" : "s")} "
                   + $"({review.At:ddd d MMM, HH:mm}). {Opinion()}",
            AutoSize = true, MaximumSize = new Size(1060, 0), ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 8),
        };
        layout.Controls.Add(intro, 0, 0);
        layout.SetColumnSpan(intro, 2);

        // List positions map straight onto review.Files.
        _files = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, IntegralHeight = false, HorizontalScrollbar = true };
        foreach (var file in review.Files)
            // A file any reviewer raised a concern about is marked in the list, so it can be found
            // without opening each one.
            _files.Items.Add((Verdicts(file).Any(v => !v.Verdict.Ok) ? "⚠ " : "") + file.Path + "  (" + file.Kind + ")");
        _files.SelectedIndexChanged += (_, _) => ShowFile(_files.SelectedIndex >= 0 ? review.Files[_files.SelectedIndex] : null);
        layout.Controls.Add(_files, 0, 1);

        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10, 0, 0, 0), Margin = new Padding(0) };
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _verdicts = new Label { AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = _p.Text, Margin = new Padding(0, 0, 0, 6) };
        right.Controls.Add(_verdicts);
        _diff = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, MaxLength = 0,
            ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Surface, ForeColor = _p.Text, Font = new Font("Consolas", 9.5f),
        };
        right.Controls.Add(_diff);
        layout.Controls.Add(right, 1, 1);

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 8, 0, 0) };
        var close = _p.Button("Close", accent: false);
        close.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(close);
        layout.Controls.Add(buttons, 0, 2);
        layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        CancelButton = close;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        if (review.Files.Count > 0) _files.SelectedIndex = 0;
    }

    /// <summary>Where the second opinion stands, and what each reviewer said about the change as a whole.</summary>
    private string Opinion()
    {
        if (!_review.Reviewed) return "No second opinion was asked for these changes.";
        var said = string.Join("\n", _review.Reviews.Select(r => r.Failed
            ? $"{r.Reviewer} couldn't review them ({r.Summary})."
            : $"{r.Reviewer}: {(r.Summary.Length > 0 ? r.Summary : r.Files.All(f => f.Ok) ? "fine." : "concerns raised.")}"));
        var waiting = _review.Reviewers.Where(r => _review.Reviews.All(x => x.Reviewer != r)).ToList();
        return (waiting.Count > 0 ? $"{string.Join(" and ", waiting)} {(waiting.Count == 1 ? "is" : "are")} still reviewing them. " : "")
               + (_review.Concerns ? "Concerns were raised." : _review.Pending ? "" : "Every reviewer found them fine.")
               + (said.Length > 0 ? "\n" + said : "");
    }

    /// <summary>What each reviewer said about this one file.</summary>
    private IEnumerable<(string Reviewer, FileVerdict Verdict)> Verdicts(FileChange file) =>
        _review.Reviews.SelectMany(r => r.Files.Where(f => f.File == file.Path).Select(f => (r.Reviewer, f)));

    private void ShowFile(FileChange? file)
    {
        if (file is null) { _verdicts.Text = ""; _diff.Text = ""; return; }
        var verdicts = Verdicts(file).ToList();
        _verdicts.Text = verdicts.Count == 0
            ? file.Path + ": no reviewer has said anything about this file."
            : string.Join("\n", verdicts.Select(v => $"{v.Reviewer}: {(v.Verdict.Ok ? "ok" : "concern")}{(v.Verdict.Note.Length > 0 ? " (" + v.Verdict.Note + ")" : "")}"));
        _verdicts.ForeColor = verdicts.Any(v => !v.Verdict.Ok) ? _p.WarningText : _p.Text;
        // Diffs come with bare \n line breaks; the box needs CRLF to show them.
        _diff.Text = file.Diff.Length > 0 ? file.Diff.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) : "(no diff to show)";
    }
}
