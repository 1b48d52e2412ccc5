/*
 * Runs a word search over saved conversations and sessions in the background and lists each hit
 * with a preview. Pressing Find (or Enter) starts FindAsync, which hands the query to
 * Search.Everywhere on a worker thread, streams progress into the status line and, when done,
 * refills the list from the hits it got back. The same button reads Stop while a search runs, and
 * the next click cancels it. Choosing a row fills the preview and enables the matching action,
 * which sets OpenDiscussion or BringIn and closes the window with OK for the caller to read.
 */
namespace IxteVia;

/// <summary>Looks for words across discussions, standing contexts, the daily log, and Claude Code
/// and Codex sessions, and shows a preview of what was said.</summary>
internal sealed class FindForm : Form
{
    readonly Symposium _symposium;
    readonly TextBox _query, _detail;
    readonly ListView _list;
    readonly Label _status;
    readonly Button _find, _open, _bringIn;
    readonly Palette _p = Palette.Current;
    readonly string? _logFolder;
    /// <summary>
    /// Non-null only while a search runs. FindAsync treats it as the running flag, and the progress
    /// callback compares against it to recognise its own search.
    /// </summary>
    CancellationTokenSource? _searching;
    /// <summary>
    /// Rows in _list are added from this list in the same order, so a row index is also an index
    /// into it.
    /// </summary>
    IReadOnlyList<SearchHit> _hits = Array.Empty<SearchHit>();
    /// <summary>
    /// Terms of the last query, kept so the list's snippets are built from the same words the
    /// search used.
    /// </summary>
    IReadOnlyList<string> _terms = Array.Empty<string>();

    /// <summary>Filled in when somebody opens a hit: that conversation, open again.</summary>
    public string? OpenDiscussion { get; private set; }

    /// <summary>Filled in when somebody brings in a hit from a Claude Code or Codex session:
    /// that session, brought in for questions.</summary>
    public PastConversation? BringIn { get; private set; }

    public FindForm(Symposium symposium, string? logFolder = null)
    {
        _symposium = symposium;
        _logFolder = logFolder;
        Text = "Find across everything";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(1080, 680);
        MinimumSize = new Size(700, 440);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1,
            Padding = new Padding(14, 10, 14, 10)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The hit list takes 60% and the preview 40% of the height left after the auto-sized rows.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var search = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2,
            Margin = new Padding(0)
        };
        search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _query = new TextBox
        {
            Dock = DockStyle.Fill, BackColor = _p.Surface, ForeColor = _p.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11f),
            Margin = new Padding(0, 4, 8, 0)
        };
        _find = Button("Find", accent: true);
        _find.Click += async (_, _) => await FindAsync();
        search.Controls.Add(_query, 0, 0);
        search.Controls.Add(_find, 1, 0);
        layout.Controls.Add(search);

        _status = new Label
        {
            AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 6, 0, 6),
            Text = "Every word must appear in a message; \"put a phrase in quotes\". Searches "
                 + "QuaveRio discussions, standing contexts, the daily log, and Claude Code and "
                 + "Codex sessions on this PC."
        };
        layout.Controls.Add(_status);

        _list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Surface, ForeColor = _p.Text, ShowItemToolTips = true
        };
        _list.Columns.Add("When", 130);
        _list.Columns.Add("In", 130);
        _list.Columns.Add("Conversation", 220);
        _list.Columns.Add("Who", 80);
        _list.Columns.Add("What was said", 480);
        // Gives the last column whatever width the four fixed columns (130+130+220+80) and 4 px
        // leave, but never less than 200. For example, 1000 px of client width gives 436, while
        // 700 px gives 136 and so becomes 200.
        _list.Resize += (_, _) =>
            _list.Columns[4].Width = Math.Max(200, _list.ClientSize.Width - 130 - 130 - 220 - 80 - 4);
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        // When a hit offers both, opening its discussion wins over bringing in its session.
        _list.DoubleClick += (_, _) =>
        {
            if (_open.Enabled) _open.PerformClick();
            else if (_bringIn.Enabled) _bringIn.PerformClick();
        };
        layout.Controls.Add(_list);

        _detail = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Window, ForeColor = _p.Text,
            Margin = new Padding(0, 8, 0, 0)
        };
        layout.Controls.Add(_detail);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 8, 0, 0)
        };
        var close = Button("Close", accent: false);
        close.DialogResult = DialogResult.Cancel;
        _bringIn = Button("Bring in this conversation", accent: false);
        _bringIn.Click += (_, _) =>
        {
            // OK closes the modal window and the caller then reads BringIn. A hit without a
            // session does nothing.
            if (Selected?.Session is { } session) { BringIn = session; DialogResult = DialogResult.OK; }
        };
        _open = Button("Open this discussion", accent: false);
        _open.Click += (_, _) =>
        {
            if (Selected?.Discussion is { } discussion) { OpenDiscussion = discussion; DialogResult = DialogResult.OK; }
        };
        // With right-to-left flow, the first control added, Close, sits at the far right.
        buttons.Controls.AddRange(new Control[] { close, _bringIn, _open });
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        AcceptButton = _find;
        CancelButton = close;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Shown += (_, _) => _query.Focus();
        // Cancels a running search so its worker stops when the window goes away.
        FormClosing += (_, _) => _searching?.Cancel();
        // Runs with nothing selected, so both action buttons start disabled and the preview starts
        // empty.
        ShowSelected();
    }

    /// <summary>
    /// Null unless exactly one row is selected and its index falls inside _hits, so a list out of
    /// step with the hits never yields a wrong hit.
    /// </summary>
    SearchHit? Selected => _list.SelectedIndices.Count == 1 && _list.SelectedIndices[0] < _hits.Count
        ? _hits[_list.SelectedIndices[0]] : null;

    async Task FindAsync()
    {
        // A click while a search runs acts as Stop. It only cancels, and the running call ends
        // through its OperationCanceledException path.
        if (_searching is not null) { _searching.Cancel(); return; }
        var query = _query.Text.Trim();
        _terms = Search.Terms(query);
        // A blank or whitespace-only query gives no terms, so nothing happens and the earlier
        // results stay.
        if (_terms.Count == 0) return;

        // Held in a local so the progress callback can tell whether _searching still refers to
        // this search.
        var searching = _searching = new CancellationTokenSource();
        _find.Text = "Stop";
        UseWaitCursor = true;
        // A report that arrives once its search has ended leaves the result line as it is.
        var progress = new Progress<string>(what => { if (_searching == searching) _status.Text = "Searching " + what; });
        var started = DateTime.Now;
        IReadOnlyList<SearchHit> hits;
        try
        {
            var token = _searching.Token;
            var store = _symposium.ContextStore;
            var name = _symposium.UserName;
            // The log folder is searched only if it exists at the moment of the search; otherwise
            // null is passed.
            var log = _logFolder is not null && Directory.Exists(_logFolder) ? _logFolder : null;
            // The store and user name are read on the UI thread before the hop. The token given to
            // Task.Run also cancels a worker that has not started yet.
            hits = await Task.Run(() => Search.Everywhere(query, name, Settings.TranscriptFolder,
                                                          _symposium.Parse, store, progress, token, log), token);
            // A count equal to Search.MaxHits is shown with a "+", since reaching the cap means
            // more may exist.
            _status.Text = hits.Count == 0 ? "Nothing found for " + query + "."
                : $"{hits.Count}{(hits.Count == Search.MaxHits ? "+" : "")} found in {(DateTime.Now - started).TotalSeconds:0.0} s, "
                  + "newest first. Double-click one to open its discussion or bring its session in.";
        }
        catch (OperationCanceledException)
        {
            hits = Array.Empty<SearchHit>();
            _status.Text = "Stopped.";
        }
        finally
        {
            // Clearing the field makes late progress reports fail their check and lets the next
            // click start a new search.
            _searching.Dispose();
            _searching = null;
            _find.Text = "Find";
            UseWaitCursor = false;
        }

        // BeginUpdate and EndUpdate hold off repainting while every row is replaced at once.
        _list.BeginUpdate();
        _list.Items.Clear();
        _hits = hits;
        foreach (var hit in _hits)
            _list.Items.Add(new ListViewItem([
                hit.At == default ? "" : hit.At.ToString("MMM d, h:mm tt"),
                hit.Source, hit.Conversation, hit.Who, Search.Snippet(hit.Text, _terms, 160)])
            { ToolTipText = hit.Where });
        _list.EndUpdate();
        // Selecting the first, newest row shows its preview at once. ShowSelected still runs when
        // there are no hits, so the buttons and the preview reset.
        if (_hits.Count > 0) _list.Items[0].Selected = true;
        ShowSelected();
    }

    void ShowSelected()
    {
        var hit = Selected;
        _open.Enabled = hit?.Discussion is not null;
        _bringIn.Enabled = hit?.Session is not null;
        // The header joins its fields with " · " and adds the location only when there is one.
        // Line endings are first collapsed to \n so that the second replace cannot turn \r\n into
        // \r\r\n.
        _detail.Text = hit is null ? ""
            : $"{hit.Source} · {hit.Conversation} · {(hit.At == default ? "" : hit.At.ToString("ddd MMM d, h:mm tt"))} · {hit.Who}"
            + (hit.Where.Length > 0 ? " · " + hit.Where : "") + Environment.NewLine + Environment.NewLine
            + hit.Text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// Shared styling for the window's buttons; the accent one gets the accent colour and white
    /// text.
    /// </summary>
    Button Button(string text, bool accent) => new()
    {
        Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
        BackColor = accent ? _p.Accent : _p.SurfaceAlt,
        ForeColor = accent ? Color.White : _p.Text,
        Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 30),
        Cursor = Cursors.Hand, FlatAppearance = { BorderColor = accent ? _p.Accent : _p.Border }
    };
}
