namespace IxteVia;

/// <summary>One stop of the tour: its title, what it says, and where on the screen the part it is
/// about is right now. A null target, or one that finds nothing, points at nothing.</summary>
internal sealed record TourStop(string Title, string Text, Func<Task<Rectangle?>>? Target);

/// <summary>A short tour of the window, one stop at a time: a card beside the part it's about,
/// with that part outlined. Next (or →) moves on, Back (←) goes back, and Esc ends it.</summary>
internal sealed class Tour
{
    private readonly Form _owner;
    private readonly List<TourStop> _stops;
    private readonly Card _card;
    private readonly Label _title;
    private readonly Label _text;
    private readonly Label _count;
    private readonly CheckBox _help;
    private readonly Button _back;
    private readonly Button _next;
    /// <summary>
    /// The outline round the part a stop is about: four thin windows, one an edge, since a window
    /// with a hole in it isn't drawn the same everywhere.
    /// </summary>
    private readonly Form[] _edges;
    private int _at;
    /// <summary>
    /// Counts the stops shown, so a target that answers late doesn't move the card of a later stop.
    /// </summary>
    private int _shown;
    private bool _ended;

    /// <summary>The tour has ended, by Esc or at its last stop; true when the person chose to keep
    /// the help lines on.</summary>
    public event Action<bool>? Finished;

    public Tour(Form owner, Palette palette, List<TourStop> stops)
    {
        _owner = owner;
        _stops = stops;
        var p = palette;
        _card = new Card
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = owner.Font,
            BackColor = p.Border, Padding = new Padding(1),
        };
        var body = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 1, BackColor = p.Surface, ForeColor = p.Text, Padding = new Padding(16, 12, 16, 12),
        };
        _title = new Label { AutoSize = true, Font = new Font(owner.Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) };
        _text = new Label { AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(0, 0, 0, 10) };
        _help = new CheckBox { AutoSize = true, Text = "Keep a short help line under each part", ForeColor = p.Muted };
        _count = new Label { AutoSize = true, ForeColor = p.Muted, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 12, 0) };
        Button Flat(string text, bool accent) => new()
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(6, 0, 0, 0),
            BackColor = accent ? p.Accent : p.SurfaceAlt, ForeColor = accent ? Color.White : p.Text,
        };
        _back = Flat("Back", false);
        _next = Flat("Next", true);
        _back.Click += (_, _) => Go(_at - 1);
        _next.Click += (_, _) => Go(_at + 1);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
        row.Controls.AddRange([_count, _back, _next]);
        body.Controls.AddRange([_title, _text, _help, row]);
        _card.Controls.Add(body);
        _card.Pressed = key =>
        {
            if (key == Keys.Right) Go(_at + 1);
            else if (key == Keys.Left) Go(_at - 1);
            else if (key == Keys.Escape) End();
            else return false;
            return true;
        };
        _edges = Enumerable.Range(0, 4).Select(_ => new Form
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            BackColor = p.Accent, Size = new Size(1, 1),
        }).ToArray();
    }

    /// <summary>Shows the first stop.</summary>
    public void Start()
    {
        foreach (var edge in _edges) edge.Owner = _owner;
        _card.Show(_owner);
        Go(0);
    }

    /// <summary>Moves to a stop: before the first there is none, past the last the tour ends.</summary>
    private async void Go(int index)
    {
        if (_ended || index < 0) return;
        if (index >= _stops.Count) { End(); return; }
        _at = index;
        int shown = ++_shown;
        var stop = _stops[index];
        _back.Enabled = index > 0;
        _next.Text = index == _stops.Count - 1 ? "Done" : "Next";
        _count.Text = $"{index + 1} of {_stops.Count}";
        _title.Text = stop.Title;
        Rectangle? target = stop.Target is null ? null : await stop.Target();
        if (_ended || shown != _shown) return;
        // A stop meant to point at something that isn't showing says so instead.
        _text.Text = stop.Target is not null && target is null
            ? stop.Text + "\n\n(That part isn't showing right now.)"
            : stop.Text;
        Outline(target);
        Place(target);
        _card.Activate();
        _next.Focus();
    }

    private void Outline(Rectangle? target)
    {
        if (target is not { } r)
        {
            foreach (var edge in _edges) edge.Hide();
            return;
        }
        const int width = 3;
        r.Inflate(width, width);
        _edges[0].Bounds = new Rectangle(r.Left, r.Top, r.Width, width);
        _edges[1].Bounds = new Rectangle(r.Left, r.Bottom - width, r.Width, width);
        _edges[2].Bounds = new Rectangle(r.Left, r.Top, width, r.Height);
        _edges[3].Bounds = new Rectangle(r.Right - width, r.Top, width, r.Height);
        foreach (var edge in _edges) if (!edge.Visible) edge.Show(_owner);
    }

    /// <summary>
    /// The card goes to the right of the part, else to its left, else below it, and over the
    /// middle of the window when it points at nothing; always inside the screen.
    /// </summary>
    private void Place(Rectangle? target)
    {
        var screen = Screen.FromControl(_owner).WorkingArea;
        var size = _card.PreferredSize;
        Point at;
        if (target is not { } r)
            at = new Point(_owner.Left + (_owner.Width - size.Width) / 2, _owner.Top + (_owner.Height - size.Height) / 2);
        else if (r.Right + 12 + size.Width <= screen.Right) at = new Point(r.Right + 12, r.Top);
        else if (r.Left - 12 - size.Width >= screen.Left) at = new Point(r.Left - 12 - size.Width, r.Top);
        else if (r.Bottom + 12 + size.Height <= screen.Bottom) at = new Point(r.Left, r.Bottom + 12);
        else at = new Point(r.Left + (r.Width - size.Width) / 2, r.Top + (r.Height - size.Height) / 2);
        _card.Location = new Point(
            Math.Max(screen.Left, Math.Min(at.X, screen.Right - size.Width)),
            Math.Max(screen.Top, Math.Min(at.Y, screen.Bottom - size.Height)));
    }

    private void End()
    {
        if (_ended) return;
        _ended = true;
        bool help = _help.Checked;
        foreach (var edge in _edges) edge.Dispose();
        _card.Dispose();
        Finished?.Invoke(help);
    }

    /// <summary>
    /// The card takes →, ← and Esc before its buttons do, which would move the focus with the arrows.
    /// </summary>
    private sealed class Card : Form
    {
        public Func<Keys, bool>? Pressed;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
            Pressed?.Invoke(keyData) == true || base.ProcessCmdKey(ref msg, keyData);
    }
}
