/*
 * Lets a buyer paste a key and keeps it only if it checks out. "Use this key" passes the raw text
 * to Licence.Save, which reads it with DalneViaKey.Read for "zenrilio1". Only on a good key does
 * Save store it with all whitespace removed, clear KeyRefused and KeyChecked, and save the
 * settings; the dialog then closes with OK. On a bad key the reason shows in the result label and
 * the form stays open. The buy button opens the shop page in the browser, and shows the address
 * instead if that fails.
 */
namespace IxteVia;

/// <summary>Where someone who's bought ZenrilioAI pastes their key.</summary>
internal sealed class LicenceKeyForm : Form
{
    private readonly Palette _p = Palette.Current;
    private readonly Settings _settings;
    private readonly TextBox _key;
    /// <summary>
    /// AutoSize is off, so a long error message wraps inside this fixed box instead of resizing the
    /// layout.
    /// </summary>
    private readonly Label _result = new() { AutoSize = false, Size = new Size(560, 46), Margin = new Padding(0, 6, 0, 0) };

    public LicenceKeyForm(Settings settings)
    {
        _settings = settings;
        Text = "Enter your ZenrilioAI key";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(600, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window; ForeColor = _p.Text;

        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 12, 16, 8) };
        body.Controls.Add(Step("Paste the key from your email"));
        body.Controls.Add(Words(
            "It starts with DAI1-. A DalneVia Suite key works too. It's checked on this PC; nothing is sent anywhere."));
        _key = new TextBox { Width = 560, Height = 80, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, Margin = new Padding(0, 4, 0, 4) };
        body.Controls.Add(_key);
        body.Controls.Add(_result);
        var buy = Button("Don't have one? Buy ZenrilioAI ($4.99, once)", accent: false);
        // UseShellExecute hands the address to the default browser. The returned process, which
        // may be null, is disposed at once. Any failure reuses the result label.
        buy.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://shop.example/buy/") { UseShellExecute = true })?.Dispose(); }
            catch (Exception) { _result.ForeColor = _p.WarningText; _result.Text = "The page didn't open. In your browser, go to https://shop.example/buy/"; } };
        body.Controls.Add(buy);

        // With right-to-left flow, the first control added sits at the far right, so Cancel ends
        // up right of "Use this key".
        FlowLayoutPanel row = new() { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12) };
        Button cancel = Button("Cancel", accent: false);
        cancel.DialogResult = DialogResult.Cancel;
        Button use = Button("Use this key", accent: true);
        use.Click += (_, _) => UseKey();
        row.Controls.AddRange(new Control[] { cancel, use });
        Controls.Add(body);
        // The row is added after the body, so it is docked to the bottom first and the Fill body
        // takes the rest.
        Controls.Add(row);
        // Esc closes the dialog with Cancel, and nothing is saved.
        CancelButton = cancel;
        // The title bar is styled in HandleCreated, once the window handle exists.
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Shown += (_, _) => _key.Focus();
    }

    private void UseKey()
    {
        var (info, error) = Licence.Save(_settings, _key.Text);
        // A key split over lines with spaces still reads, because Save strips the whitespace. The
        // error text comes from DalneViaKey.Read.
        if (info is null) { _result.ForeColor = _p.WarningText; _result.Text = error; _key.Focus(); return; }
        DialogResult = DialogResult.OK;   // keep this dialog open on any error, until a good key or Cancel
    }

    private Label Step(string text) => new() { Text = text, AutoSize = true,
        Font = new Font(Font, FontStyle.Bold), ForeColor = _p.Text, Margin = new Padding(0, 6, 0, 2) };
    private Label Words(string text) => new() { Text = text, AutoSize = true,
        MaximumSize = new Size(560, 0), ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 6) };
    private Button Button(string text, bool accent)
    {
        Button b = new()
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = accent ? _p.Accent : _p.SurfaceAlt, ForeColor = accent ? Color.White : _p.Text,
            Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 30), Cursor = Cursors.Hand
        };
        return b;
    }
}
