/*
 * Lets the user review and edit a folder's standing context in a dialog, and optionally one
 * discussion's own note. The constructor builds stacked pages in one panel: the folder note, the
 * suggestion cards, and the own note when one is given. ShowTab switches which page is visible,
 * and that choice also decides what the size line, the bar and the find box work on. Approving a
 * card appends its text to the folder note's box, and rejecting only records its id. Both id sets
 * and the edited texts reach Save only through SaveAndClose, and closing any other way with
 * changes asks first.
 */
using System.Drawing.Drawing2D;

namespace IxteVia;

/// <summary>
/// Edits a folder's standing context, with a page for the AIs' suggestions and,
/// when opened for a discussion, a page for that discussion's own note.
/// Nothing is kept until the window is saved.
/// </summary>
sealed class ContextForm : Form
{
    /// <summary>
    /// Full scale of the size bar and the point past which the size reads "long"; the guide under
    /// the bar quotes it as well.
    /// </summary>
    public const int LongContext = 6000;

    readonly StandingContext _context;
    readonly TextBox _text;
    readonly Label _size;
    readonly Label _sizeState;
    readonly Panel _bar;
    readonly Button _noteTab, _suggestionsTab;
    /// <summary>
    /// Set only when the window was opened for a discussion; every use of it, _ownText and _ownTab
    /// either checks for null or sits behind OwnChanged.
    /// </summary>
    readonly StandingContext? _own;
    readonly TextBox? _ownText;
    readonly Button? _ownTab;
    readonly Label _about;
    /// <summary>
    /// Which page is visible: 0 the folder note, 1 the suggestions, 2 the discussion's own note.
    /// Editing, Search, ShowMatch and the size line all read it.
    /// </summary>
    int _tab;

    readonly Control _cardsPanel;
    /// <summary>
    /// Snapshots taken at opening; Changed and Summary compare the boxes against them after Normal
    /// to decide whether anything was edited.
    /// </summary>
    readonly string _original;
    readonly string _ownOriginal = "";
    /// <summary>
    /// Ids of suggestions decided in this window; a card is disabled once decided, so each id lands
    /// in only one set. Both sets go to Save together.
    /// </summary>
    readonly HashSet<string> _approved = new();
    readonly HashSet<string> _rejected = new();
    /// <summary>
    /// One box per pending suggestion, in the order of Pending; search walks them in this order and
    /// the page's resize handler sizes them.
    /// </summary>
    readonly List<TextBox> _cardTexts = new();

    const int CardChrome = 96;   // heading, button row, margins within each card
    readonly Palette _p = Palette.Current;

    public ContextForm(StandingContext context, StandingContext? own = null)
    {
        _context = context;
        _original = context.Text;
        _own = own;
        _ownOriginal = own?.Text ?? "";
        Text = "Standing context";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(900, 680);
        MinimumSize = new Size(600, 460);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        var bold = new Font(Font, FontStyle.Bold);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(18, 12, 18, 12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // folder
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // explanation
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // page tabs
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // the page
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // size and save

        var folderLine = new FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
        folderLine.Controls.Add(new Label
        {
            Text = context.Folder,
            AutoSize = true,
            Font = new Font(Font.FontFamily, 13f, FontStyle.Bold)
        });
        folderLine.Controls.Add(new Label
        {
            Text = "for every discussion in this folder",
            AutoSize = true,
            ForeColor = _p.Muted,
            Margin = new Padding(8, 7, 0, 0)
        });
        layout.Controls.Add(folderLine);

        _about = new Label
        {
            Text = "Each AI is sent it in full at the start of every discussion, and again whenever it changes.",
            AutoSize = true,
            MaximumSize = new Size(840, 0),
            ForeColor = _p.Muted,
            Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(_about);

        var tabs = new FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
        // With a discussion's own note alongside, the first tab is named so the two notes can be
        // told apart.
        _noteTab = Tab(own == null ? "Note" : "For every discussion");
        _suggestionsTab = Tab(context.Pending.Count == 0
            ? "Suggestions from the AIs · none"
            : $"Suggestions from the AIs · {context.Pending.Count} to review");
        _noteTab.Click += (_, _) => ShowTab(0);
        _suggestionsTab.Click += (_, _) => ShowTab(1);
        tabs.Controls.AddRange(new Control[] { _noteTab, _suggestionsTab });
        if (own != null)
        {
            // Page 2 exists only here; without an own note ShowTab is never asked for it, and its
            // loop skips the null button.
            _ownTab = Tab(own.Text.Length == 0 ? "For this discussion only · empty" : "For this discussion only");
            _ownTab.Click += (_, _) => ShowTab(2);
            tabs.Controls.Add(_ownTab);
        }

        _find = new TextBox
        {
            Width = 220,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Surface,
            ForeColor = _p.Text,
            PlaceholderText = "Find (Ctrl+F)",
            Margin = new Padding(0, 4, 0, 0)
        };
        _findState = new Label
            { AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(8, 8, 0, 0) };
        // Typing restarts the search at the first match; Enter steps forward and Shift+Enter back,
        // and the key is suppressed so it goes no further.
        _find.TextChanged += (_, _) => Search(move: true);
        _find.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Step(e.Shift ? -1 : 1); e.SuppressKeyPress = true; }
        };
        var findLine = new FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(0) };
        findLine.Controls.AddRange(new Control[] { _findState, _find });

        var tabBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0)
        };
        tabBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tabBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tabBar.Controls.Add(tabs, 0, 0);
        tabBar.Controls.Add(findLine, 1, 0);
        layout.Controls.Add(tabBar);

        _text = NoteBox(context.Text);
        // The note boxes are built hidden; ShowTab, called from the Shown handler, makes one of
        // them visible.
        if (own != null) _ownText = NoteBox(own.Text);

        var cards = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = _p.Window
        };
        _p.StyleScrollBars(cards);
        // The empty-state label is not a card, so the resize handler leaves its width alone.
        if (context.Pending.Count == 0)
            cards.Controls.Add(new Label
            {
                Text = "No suggestions. When an AI thinks something belongs in the note, it suggests it here, and nothing is used until you approve it.",
                AutoSize = true,
                MaximumSize = new Size(820, 0),
                ForeColor = _p.Muted,
                Margin = new Padding(0, 8, 0, 0)
            });
        // Each card adds its text box to _cardTexts as it is built, before the resize handler
        // first runs.
        foreach (var proposal in context.Pending)
            cards.Controls.Add(Card(proposal, bold));

        // Each suggestion's box takes an even share of the page, two at a time at most.
        cards.Resize += (_, _) =>
        {
            // For a page 500 pixels tall with three cards: at most 2 share it, so (500 - 8) / 2 -
            // 96 = 150 pixels per box. The floor of 120 applies on short pages.
            var visible = Math.Max(1, Math.Min(_cardTexts.Count, 2));
            var each = Math.Max(120, (cards.ClientSize.Height - 8) / visible - CardChrome);
            foreach (Control row in cards.Controls)
                if (row is TableLayoutPanel) row.Width = cards.ClientSize.Width - 8;
            foreach (var box in _cardTexts) box.Height = each;
        };
        _cardsPanel = cards;

        // The pages occupy the same place; one is shown at a time.
        var pages = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        // All pages dock Fill in the same panel; ShowTab toggles Visible so only one page shows.
        pages.Controls.Add(_text);
        if (_ownText != null) pages.Controls.Add(_ownText);
        pages.Controls.Add(cards);
        layout.Controls.Add(pages);

        var bottom = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 10, 0, 0)
        };
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var left = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0)
        };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470f));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _size = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        _sizeState = new Label { AutoSize = true, Margin = new Padding(6, 0, 0, 4) };
        _bar = new Panel { Width = 520, Height = 6, Margin = new Padding(0, 0, 0, 4) };
        // Repainted whenever ShowSize invalidates it, so the bar follows every edit and every page
        // change.
        _bar.Paint += PaintBar;
        left.Controls.Add(_size, 0, 0);
        left.Controls.Add(_sizeState, 1, 0);
        left.Controls.Add(_bar, 0, 1);
        left.SetColumnSpan(_bar, 2);
        var guide = new Label
        {
            Text = $"Aim for under {LongContext:N0} characters.",
            AutoSize = true,
            ForeColor = _p.Muted,
            Font = new Font(Font.FontFamily, 9f),
            Margin = new Padding(0)
        };
        left.Controls.Add(guide, 0, 2);
        left.SetColumnSpan(guide, 2);
        bottom.Controls.Add(left, 0, 0);

        var right = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        var save = Button("Save", accent: true);
        save.MinimumSize = new Size(100, 34);
        save.Click += (_, _) => SaveAndClose();
        var cancel = Button("Cancel", false);
        // Cancel, and Escape through CancelButton, close with DialogResult.Cancel, which passes
        // through the FormClosing prompt like any other close.
        cancel.DialogResult = DialogResult.Cancel;
        cancel.MinimumSize = new Size(100, 34);
        right.Controls.AddRange(new Control[] { save, cancel });
        bottom.Controls.Add(right, 1, 0);

        layout.Controls.Add(bottom);
        Controls.Add(layout);
        CancelButton = cancel;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Shown += (_, _) =>
        {
            // Opens on the suggestions when any are pending, otherwise on the note; only the note
            // page gets focus.
            ShowTab(context.Pending.Count > 0 ? 1 : 0);
            if (_text.Visible)
            {
                _text.Focus();
                // Puts the caret and the view at the top of the note.
                _text.Select(0, 0);
                _text.ScrollToCaret();
            }
        };

        FormClosing += (_, e) =>
        {
            // SaveAndClose sets DialogResult to OK before closing, so only other closes reach the
            // prompt, and only when Changed; any answer but Yes keeps the window open.
            if (DialogResult != DialogResult.OK && Changed &&
                MessageBox.Show(this, "Leave without saving? The note and the suggestions stay as they were.",
                    "Standing context", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        };
        // Fills the size line before the first paint, for the folder note, since _tab starts at 0.
        ShowSize();
    }

    /// <summary>Said when the window is closed with changes.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // One approval reads "approved 1 suggestion"; three approvals and one rejection read
            // "approved 3 suggestions, rejected 1".
            if (_approved.Count > 0) parts.Add($"approved {_approved.Count} suggestion{(_approved.Count == 1 ? "" : "s")}");
            if (_rejected.Count > 0) parts.Add($"rejected {_rejected.Count}");
            // A note edit is reported only when no suggestion was decided. Approving changes the
            // note text itself, so otherwise this part would always be added too.
            if (parts.Count == 0 && Normal(_text.Text) != Normal(_original)) parts.Add("edited by you");
            if (OwnChanged)
                parts.Add(Normal(_ownText!.Text).Length == 0
                    ? "this discussion's own note cleared"
                    : "this discussion's own note saved");
            // With only the own note changed, the result is "this discussion's own note saved".
            return parts.Count == 0 ? "no changes" : string.Join(", ", parts);
        }
    }

    // Minor differences in line returns or surrounding spaces are not a change
    // worth discarding the window for.
    bool Changed => _approved.Count > 0 || _rejected.Count > 0 || Normal(_text.Text) != Normal(_original) || OwnChanged;

    /// <summary>
    /// False whenever there is no own note, which guards the null-forgiving uses of _ownText and
    /// _own.
    /// </summary>
    bool OwnChanged => _ownText != null && Normal(_ownText.Text) != Normal(_ownOriginal);

    /// <summary>
    /// Turns Windows line ends into bare line feeds and trims both ends, so "a\r\nb  " and "a\nb"
    /// compare equal. The text handed to Save also passes through here.
    /// </summary>
    static string Normal(string text) => text.Replace("\r\n", "\n").Trim();

    /// <summary>The page being edited right now, and its counts depend on it.</summary>
    TextBox Editing => _tab == 2 && _ownText != null ? _ownText : _text;

    /// <summary>
    /// Counts the normalized text, so surrounding spaces and the second character of each Windows
    /// line break add nothing to the size or the bar.
    /// </summary>
    int Length => Normal(Editing.Text).Length;

    /// <summary>A page of the standing context's own.</summary>
    TextBox NoteBox(string text)
    {
        var box = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            AcceptsTab = false,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Surface,
            ForeColor = _p.Text,
            Font = new Font("Segoe UI", 10.5f),
            HideSelection = false,
            Visible = false,
            Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        };
        _p.StyleScrollBars(box);
        // Edits rerun the search without moving, so the current match keeps its place unless the
        // list shrank past it.
        box.TextChanged += (_, _) => { ShowSize(); Search(move: false); };
        return box;
    }

    void ShowTab(int which)
    {
        _tab = which;
        _text.Visible = which == 0;
        _cardsPanel.Visible = which == 1;
        if (_ownText != null) _ownText.Visible = which == 2;
        _about.Text = which == 2
            ? "Only for this discussion: each AI gets it in full here, after the folder's " +
              "standing context, and again whenever it changes. Where the two differ, this one " +
              "applies here. Other discussions never see it, and it moves with the discussion " +
              "when you rename it."
            : "Each AI is sent it in full at the start of every discussion, and again whenever " +
              "it changes; in between, they remember it. Keep it to what lasts: products, " +
              "decisions, rules, open items. Dated status belongs in the daily log.";
        // Restyles each tab for the new page; the own-note tab is null when there is no own note
        // and is skipped.
        foreach (var (button, selected) in new[] { (_noteTab, which == 0), (_suggestionsTab, which == 1), (_ownTab, which == 2) })
        {
            if (button == null) continue;
            button.ForeColor = selected ? _p.Text : _p.Muted;
            // A tab that has been shown before (its Tag is set) holds a font of its own from then,
            // which is let go once the new one is in place.
            var old = button.Tag is bool ? button.Font : null;
            button.Font = new Font(Font, selected ? FontStyle.Bold : FontStyle.Regular);
            old?.Dispose();
            // Tag doubles as the selected flag that the tab's Paint handler reads to draw the
            // rule.
            button.Tag = selected;
            button.Invalidate();
        }
        // The size line and the find results now follow the newly shown page.
        ShowSize();
        Search(move: true);
    }

    // A small document editor's find: the visible page, a count, and Enter to step.
    readonly TextBox _find;
    readonly Label _findState;
    readonly List<(TextBox Box, int Index)> _matches = new();
    int _current = -1;

    void Search(bool move)
    {
        _matches.Clear();
        var query = _find.Text;
        if (query.Length > 0)
        {
            // On the suggestions page every card is searched in card order; on the other pages
            // only the box being edited.
            var boxes = _tab == 1
                ? _cardTexts
                : new List<TextBox> { Editing };
            foreach (var box in boxes)
            {
                // Case is ignored and matches don't overlap: "aa" in "aaaa" is found at 0 and 2,
                // because the next search starts after the whole previous match.
                var at = box.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                while (at >= 0)
                {
                    _matches.Add((box, at));
                    at = box.Text.IndexOf(query, at + query.Length, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        // A fresh search starts at the first match. An edit keeps the current position unless the
        // list shrank below it: being on the third match when only 2 remain resets to the first,
        // and no matches gives -1.
        if (move || _current >= _matches.Count) _current = _matches.Count > 0 ? 0 : -1;
        if (move && _current >= 0) ShowMatch();
        ShowFindState();
    }

    void Step(int by)
    {
        if (_matches.Count == 0) return;
        // Wraps both ways: with 3 matches, stepping back from the first gives (0 - 1 + 3) % 3 = 2,
        // the last.
        _current = (_current + by + _matches.Count) % _matches.Count;
        ShowMatch();
        ShowFindState();
    }

    void ShowMatch()
    {
        var (box, at) = _matches[_current];
        // HideSelection is off on these boxes, so the selection stays visible while focus remains
        // in the find box.
        box.Select(at, _find.Text.Length);
        box.ScrollToCaret();
        // In the suggestions page the card may be off-screen; bring it into view.
        if (_tab == 1 && box.Parent is { } card && _cardsPanel is ScrollableControl panel)
            panel.ScrollControlIntoView(card);
    }

    void ShowFindState()
    {
        // An empty query shows nothing; _current is zero-based, so the first match reads "1 of N".
        _findState.Text = _find.Text.Length == 0
            ? ""
            : _matches.Count == 0 ? "No matches" : $"{_current + 1} of {_matches.Count}";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F3:
            case Keys.Shift | Keys.F3:
                // F3 steps forward and Shift+F3 back from anywhere in the window; returning true
                // stops the key here.
                Step(keyData == Keys.F3 ? 1 : -1);
                return true;
            case Keys.Control | Keys.F:
                _find.Focus();
                _find.SelectAll();
                return true;
            case Keys.Escape:
                // Escape first clears a non-empty find and returns focus to the page, and
                // returning true keeps that same Escape from closing the window; otherwise it goes
                // on to the base handling.
                if (_find.Focused && _find.Text.Length > 0)
                {
                    _find.Clear();
                    (_tab == 1 ? _cardsPanel : Editing).Focus();
                    return true;
                }
                break;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void ShowSize()
    {
        var length = Length;
        // Estimates four characters per token, rounded to the nearest hundred: 2,630 characters
        // give 657.5, then 6.575, which rounds to 7 and shows as 700.
        var tokens = (int)Math.Round(length / 4d / 100d) * 100;
        _size.Text = $"{length:N0} characters · about {tokens:N0} tokens for each AI, {(_tab == 2 ? "in this discussion" : "each discussion")}";
        // Over 6,000 reads "long", 4,501 to 6,000 "near the limit", anything less nothing; the
        // colour is set every time, since an empty label shows none.
        _sizeState.Text = length > LongContext ? "long" : length > 4500 ? "near the limit" : "";
        _sizeState.ForeColor = _p.WarningText;
        _bar.Invalidate();
    }

    void PaintBar(object? sender, PaintEventArgs e)
    {
        void Round(Graphics g, Brush fill, RectangleF r)
        {
            using var path = new GraphicsPath();
            // Two half-circle arcs as wide as the bar is tall, joined by closing the figure, make
            // a pill shape.
            path.AddArc(r.Left, r.Top, r.Height, r.Height, 90, 180);
            path.AddArc(r.Right - r.Height, r.Top, r.Height, r.Height, 270, 180);
            path.CloseFigure();
            g.FillPath(fill, path);
        }

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var full = new RectangleF(0, 0, _bar.Width - 1, _bar.Height - 1);
        using (var track = new SolidBrush(_p.SurfaceAlt)) Round(g, track, full);
        // On the 520-pixel bar, 3,000 characters fill 0.5 × 519, about 259 pixels; anything past
        // 6,000 fills it all.
        var fraction = Math.Min(1f, Length / (float)LongContext);
        // An empty page draws only the track.
        if (fraction <= 0) return;
        // The fill turns to the warning colour past 4,500, where the size line starts saying "near
        // the limit".
        using var fill = new SolidBrush(Length > 4500 ? _p.WarningText : _p.Accent);
        var partial = full;
        // At least one bar height wide, so a tiny fraction still draws as a round dot rather than
        // a broken arc.
        partial.Width = Math.Max(full.Height, full.Width * fraction);
        Round(g, fill, partial);
    }

    /// <summary>A suggestion, as it comes: from whom, when, and the text to decide on.</summary>
    Control Card(ContextProposal proposal, Font bold)
    {
        var card = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            BackColor = _p.Surface,
            Padding = new Padding(10, 6, 10, 6),
            Margin = new Padding(0, 0, 0, 8),
            Width = 820
        };
        // The heading names the sender and the time in the sender's own colour.
        card.Controls.Add(new Label
        {
            Text = $"{proposal.From} · {proposal.At:MMM d, h:mm tt}",
            AutoSize = true,
            Font = bold,
            ForeColor = _p.For(proposal.From, MessageKind.Agent)
        });
        // Starts at a fixed height; the page's resize then gives each box its share.
        var text = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Window,
            ForeColor = _p.Text,
            Dock = DockStyle.Top,
            Height = 200,
            HideSelection = false,
            Text = proposal.Text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        };
        _p.StyleScrollBars(text);
        _cardTexts.Add(text);
        var state = new Label { AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(8, 9, 0, 0) };
        var approve = Button("Approve", accent: true);
        var reject = Button("Reject", false);
        approve.Click += (_, _) =>
        {
            // Appended after the existing text rather than tucked in: this is the
            // note that will be sent, so a suggestion reads as a last line.
            var suggestion = text.Text.Trim();
            var current = _text.Text.TrimEnd();
            // Goes into the folder note's box even while the suggestions page shows; its
            // TextChanged then updates the size line, which counts that box on this page.
            _text.Text = (current.Length > 0 ? current + Environment.NewLine : "")
                       + suggestion + Environment.NewLine;
            // Nothing is saved yet; the id lets Save clear the suggestion along with storing the
            // new note.
            _approved.Add(proposal.Id);
            Decided("Approved: added to the end of the note. Save to keep it.");
        };
        reject.Click += (_, _) =>
        {
            // Rejection leaves the note untouched and only records the id for Save.
            _rejected.Add(proposal.Id);
            Decided("Rejected. Save to remove it.");
        };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 0)
        };
        buttons.Controls.AddRange(new Control[] { approve, reject, state });
        card.Controls.Add(text);
        card.Controls.Add(buttons);
        void Decided(string what)
        {
            // Deciding disables the card for good, so a suggestion can't be approved twice or both
            // approved and rejected.
            approve.Enabled = reject.Enabled = text.Enabled = false;
            state.Text = what;
        }
        // Long suggestions get the full reading width rather than an 800px column.
        card.Resize += (_, _) => text.Width = card.ClientSize.Width - card.Padding.Horizontal;
        return card;
    }

    void SaveAndClose()
    {
        try
        {
            // The ids of approved and rejected suggestions go together; the note passed is the
            // normalized text, which already holds any approved suggestions.
            _context.Save(Normal(_text.Text), _approved.Concat(_rejected));
            // The own note is written only when it changed, with no ids, since only the folder
            // context's suggestions are shown here.
            if (OwnChanged) _own!.Save(Normal(_ownText!.Text), Array.Empty<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // e.g. the folder has no write access. Keep the window open so the
            // text is not lost.
            MessageBox.Show(this, "The standing context couldn't be saved: " + ex.Message,
                "Standing context", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Set before Close so the FormClosing handler lets the window go without asking.
        DialogResult = DialogResult.OK;
        Close();
    }

    Button Tab(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = _p.Window,
            ForeColor = _p.Muted,
            Margin = new Padding(0, 0, 6, 0),
            Padding = new Padding(6, 2, 6, 6),
            MinimumSize = new Size(0, 34),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = _p.SurfaceAlt;
        button.FlatAppearance.MouseDownBackColor = _p.SurfaceAlt;
        // The selected page is marked by a rule beneath it, not a box around all
        // three: it reads as a tab rather than as three buttons.
        button.Paint += (_, e) =>
        {
            // Only the selected tab has Tag set to true, by ShowTab, so only it gets the accent
            // rule.
            if (button.Tag is true)
                using (var brush = new SolidBrush(_p.Accent))
                    e.Graphics.FillRectangle(brush, 0, button.Height - 3, button.Width, 3);
        };
        return button;
    }

    /// <summary>
    /// Accent buttons use the accent colour with white text; others use the alternate surface with
    /// the palette's border colour.
    /// </summary>
    Button Button(string text, bool accent)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = accent ? _p.Accent : _p.SurfaceAlt,
            ForeColor = accent ? Color.White : _p.Text,
            Margin = new Padding(3),
            Padding = new Padding(8, 2, 8, 2),
            MinimumSize = new Size(0, 30),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = accent ? _p.Accent : _p.Border;
        return button;
    }
}
