/*
 * Shows a fixed-size modal dialog where the user pastes an API key for the agent in auth. The save
 * button trims the text and hands it to auth.SaveKey. The dialog closes with OK only when that
 * call returns; the listed failure types show a warning and keep it open.
 */
using System.Drawing;
using System.IO;

namespace IxteVia;

/// <summary>A paste-your-own-key box. Saving is the whole action: the key is
/// encrypted and held, nothing is said out loud, no request is spent to see
/// whether it works, and the sign-in choice is left as it was.</summary>
sealed class ApiKeyForm : Form
{
    public ApiKeyForm(AiAuthentication auth)
    {
        var p = Palette.Current;
        Text = auth.Agent + "'s API key";
        Font = new System.Drawing.Font("Segoe UI", 10f);
        ClientSize = new Size(600, 270);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = p.Window; ForeColor = p.Text;

        var card = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
        // Agent "Claude" names Anthropic; any other agent name falls through to OpenAI.
        card.Controls.Add(new Label { Text = "Paste your own " + (auth.Agent == "Claude" ? "Anthropic" : "OpenAI") + " API key.", AutoSize = true });
        var key = new TextBox { Width = 550, UseSystemPasswordChar = true, BackColor = p.Surface, ForeColor = p.Text, Margin = new Padding(0, 12, 0, 8) };
        card.Controls.Add(key);
        var show = new CheckBox { Text = "Show key", AutoSize = true };
        // Masking is on by default and follows the checkbox inversely.
        show.CheckedChanged += (_, _) => key.UseSystemPasswordChar = !show.Checked;
        card.Controls.Add(show);
        card.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(550, 0), Margin = new Padding(0, 8, 0, 8),
            Text = "Kept encrypted for your Windows account on this PC. Saving does not send a test request or change the sign-in choice. " +
                   "API usage is billed separately by your vendor; your subscription does not cover it."
        });
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var save = new Button { Text = "Save key", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        save.Click += (_, _) =>
        {
            // Setting DialogResult closes the modal dialog, so it runs only after SaveKey returns.
            // Exception types outside the filter are not caught here.
            try { auth.SaveKey(key.Text.Trim()); DialogResult = DialogResult.OK; }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // An ArgumentException's own message is shown as is; the other three types get a
                // fixed message.
                MessageBox.Show(this, ex is ArgumentException ? ex.Message
                    : "Windows couldn't save the encrypted key. Your previous key has not been replaced.",
                    "Key not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        buttons.Controls.AddRange(new Control[] { save, cancel });
        card.Controls.Add(buttons);
        Controls.Add(card);
        // Enter runs the save handler; Esc or Cancel closes with DialogResult.Cancel without
        // saving.
        AcceptButton = save; CancelButton = cancel;
        // The title bar is styled on HandleCreated because the window handle does not exist until
        // then.
        HandleCreated += (_, _) => p.StyleTitleBar(this);
        Shown += (_, _) => key.Focus();
    }
}
