/*
 * Builds the settings rows for one AI's sign-in and handles clicks on them, switching that AI
 * between subscription sign-in and an API key. AuthenticationRows produces the rows, whose keys
 * ("auth:" + name, and that plus ":key") are the action strings AuthenticationClicked parses back.
 * A confirmed change is stored on the connector's authentication and in the settings.
 * AuthenticationChanged then drops the AI's saved sessions and recomputes whether it is enabled.
 * Both entry points refuse to act while AuthenticationBusy is true.
 */
using System.Runtime.InteropServices;

namespace IxteVia;

internal sealed partial class MainForm : Form
{
    readonly Symposium _symposium;
    readonly ChatView _chat;
    readonly RefereeView _board;
    readonly SplitContainer _split;
    readonly HeaderBar _header;
    readonly RailBar _rail;
    readonly SettingsView _page;
    readonly Panel _bottom;
    bool _refereeUpdating;
    bool _help;
    Tour? _tour;
    readonly MessageInput _input;
    NotifyIcon? _tray;
    GuestHost? _share;
    // The browsers that joined the shared page, and their guests' names, kept between sessions.
    readonly GuestKeys _guestKeys = new(Path.Combine(AppInfo.Data, "guest-keys.json"));
    readonly Button _send;
    readonly Button _stop;
    readonly Button _stopAfter;
    bool _toldManaged;
    const string StopAfterText = "Stop after this one";
    readonly MentionBar _mentions;
    readonly Panel _approval;
    readonly Label _approvalTitle;
    readonly TextBox _approvalDetail;
    readonly Button _allow;
    readonly Button _allowHere;
    readonly Button _deny;
    TaskCompletionSource<Answer>? _answer;
    string? _waiting;
    bool _choosingEditor;
    string? _commitWhy;
    bool _busy;
    bool _toEach;
    readonly Font _bold;
    readonly Font _code;
    Agent? _speaking;
    DateTime _speakingSince;
    bool _checkingUpdates;
    bool _browserStarting;
    bool _saveFailed;
    string? _updateResult;
    string? _betaStop;
    int? _tasteLeft;

    /// <summary>
    /// Win32 call that flashes the window's caption and taskbar button; invert true toggles the
    /// flash state.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FlashWindow")]
    static extern bool FlashWindow(nint hwnd, bool invert);

    // Mono's WinForms has no per-monitor DPI scaling: the window is laid out at 96 dpi, where a
    // logical unit is a pixel.
    private int LogicalToDeviceUnits(int value) => value;

    // Mono's Control has only the untyped Invoke(Delegate).
    private T Invoke<T>(Func<T> method) => (T)Invoke((Delegate)method);

    /// <summary>
    /// True while the AIs are working or the referee is updating; sign-in rows are shown disabled
    /// and clicks are ignored then.
    /// </summary>
    bool AuthenticationBusy => _busy || _refereeUpdating;

    List<SettingRow> AuthenticationRows(string name)
    {
        // The name must match an agent whose connector implements IAuthenticatedConnector;
        // otherwise First or the cast throws.
        var agent = _symposium.Agents.First(a => a.Name == name);
        var auth = ((IAuthenticatedConnector)agent.Connector).Authentication;
        // A connector problem is shown first. Without one, the Claude settings warning is checked
        // only under API-key sign-in, then the managed warning.
        var warning = agent.Connector.Problem;
        if (warning is null)
        {
            warning = auth.UseApiKey ? auth.ClaudeSettingsWarning(_symposium.Folder) : null;
            warning ??= auth.ClaudeManagedWarning();
        }
        string method = auth.UseApiKey ? "API key (usage billed separately)" : "Subscription sign-in";
        return new List<SettingRow>
        {
            new("choice", "Sign-in method", "Subscription sign-in uses your own plan under the vendor's terms; vendors may change what's allowed. API usage is billed separately. ZenrilioAI never switches billing automatically.", "auth:" + name, method, false, Enabled: !AuthenticationBusy, Tip: AuthenticationBusy ? "Wait until the AIs have finished (or Stop them)." : null),
            // Adding or replacing the key is an explicit per-row action, never tied
            // to switching the sign-in method or to opening this page for viewing.
            new("button", name + "'s API key", "Your own key, kept encrypted for your Windows account on this PC. Saving a key doesn't switch the sign-in method or send a test request.", "auth:" + name + ":key", auth.Key is null ? "Not added" : "Saved in ZenrilioAI", Action: auth.Key is null ? "Add key…" : "Replace key…", Enabled: !AuthenticationBusy),
            new("note", "Current connection", warning ?? "Uses the installed CLI. Your vendor bills your own account; ZenrilioAI does not supply AI usage.", Warn: warning is not null)
        };
    }

    // Edit one AI's sign-in for the next message.
    void AuthenticationClicked(string action, Point under)
    {
        if (AuthenticationBusy) return;
        // The action is either "auth:<name>" (choose a method) or "auth:<name>:key" (add or
        // replace the key). For example, "auth:Claude:key" splits into three parts and opens the
        // key dialog. The first part is not checked.
        var parts = action.Split(':');
        if (parts.Length is < 2 or > 3 || _symposium.Agents.FirstOrDefault(a => a.Name == parts[1]) is not { } agent || agent.Connector is not IAuthenticatedConnector connector) return;
        var auth = connector.Authentication;
        if (parts.Length == 3)
        {
            if (parts[2] != "key") return;
            using var form = new ApiKeyForm(auth);
            // Settings are refreshed only when the dialog returns OK, but the page is redrawn
            // either way.
            if (form.ShowDialog(this) == DialogResult.OK) AuthenticationChanged(agent);
            ShowSettings(false);
            return;
        }
        var menu = NewMenu();
        // Two entries, subscription then API key; the last argument marks the entry matching the
        // current method.
        foreach (bool useApi in new[] { false, true })
            Add(menu.Items, useApi ? "API key (usage billed separately)" : "Subscription sign-in", () =>
            {
                // Checked again because the AIs may have started between opening the menu and
                // clicking.
                if (AuthenticationBusy) return;
                string message = useApi
                    ? agent.Name + " will use your API key. Your vendor bills API usage separately; your subscription does not cover it. This applies to discussion replies, editing, reviews and background summaries. Continue?"
                    : agent.Name + " will use your own subscription through its installed CLI and the vendor's own sign-in. Use is subject to your plan's limits and the vendor's terms; vendors may change what's allowed. ZenrilioAI will not switch to paid API usage if subscription access fails. Continue?";
                if (useApi)
                {
                    string? claudeWarning = auth.ClaudeSettingsWarning(_symposium.Folder);
                    if (claudeWarning is not null) message += "\n\n" + claudeWarning;
                }
                // UseApiKey is set to the candidate briefly so ClaudeManagedWarning describes the
                // proposed method, then it is restored before the user confirms.
                bool oldChoice = auth.UseApiKey;
                auth.UseApiKey = useApi;
                string? cloudWarning = auth.ClaudeManagedWarning();
                auth.UseApiKey = oldChoice;
                if (cloudWarning is not null) message += "\n\n" + cloudWarning;
                if (MessageBox.Show(this, message, agent.Name + " sign-in", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                // Switching to an API key with no saved key requires adding one first; cancelling
                // that dialog abandons the switch.
                if (useApi && auth.Key is null)
                {
                    using var form = new ApiKeyForm(auth);
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                }
                // Choosing the method already in use changes nothing, even after confirmation.
                if (auth.UseApiKey == useApi) return;
                auth.UseApiKey = useApi;
                // Any agent not named "Claude" is saved under the Codex setting.
                if (agent.Name == "Claude") _settings.ClaudeApiKey = useApi;
                else _settings.CodexApiKey = useApi;
                _settings.Save();
                AuthenticationChanged(agent);
                _symposium.Note(agent.Name + " now uses " + (useApi ? "an API key (usage billed separately)" : "subscription sign-in") + ". The discussion is kept; its next turn starts a fresh CLI session for this connection.");
                ShowSettings(false);
            }, auth.UseApiKey == useApi);
        ShowPageMenu(under, menu);
    }

    void AuthenticationChanged(Agent agent)
    {
        // Forgetting the agent's sessions makes its next turn start a fresh CLI session; this is
        // skipped when Sessions is null.
        _symposium.Sessions?.ForgetAgent(agent.Name);
        // The agent is enabled only when its connector reports no problem and its name is not in
        // the disabled list.
        agent.Enabled = agent.Connector.Problem is null && !_settings.Disabled.Contains(agent.Name);
        FindChoices();
        ShowHeader();
        ShowIntro();
    }
}
