/*
 * Builds and runs the main window. The constructor loads the saved settings, picks the agent list
 * and configures the Symposium that holds the discussion. It then builds the header, the rail, the
 * chat and board split, the input row and a hidden approval strip, and wires control events to
 * Symposium calls. Symposium events come back through OnUi, which appends messages, saves the
 * transcript and refreshes the board. SendAsync, SetBusy and ChooseEditorAsync carry user actions
 * into the Symposium. AllowSeveralProjects runs ChooseEditorAsync again after the person agrees to
 * cover several projects.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IxteVia.Analysis;
using WinFormsWebView = Microsoft.Web.WebView2.WinForms;

namespace IxteVia;

sealed partial class MainForm : Form
{
    /// <summary>
    /// The shared palette also carries the person's name, which the constructor sets once the
    /// Symposium has settled it.
    /// </summary>
    private readonly Palette _p = Palette.Current;
    /// <summary>
    /// Settings are loaded once when the form is created, and every later read in this file uses
    /// this instance.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    private readonly RefereeBoards _boards = new(Settings.RefereeBoardsFile);
    private readonly StepStore _stepTicks = new(Settings.StepTicksFile);
    private IReadOnlyList<ToolServer> _found = Array.Empty<ToolServer>();
    private readonly List<Agent> _refereeChoices = [];
    private BetaStatus _beta = new(BetaState.NotBeta, null, null, 0);
    private readonly Reminders _reminders = new(Settings.RemindersFile);
    private readonly Checks _checks = new(Settings.ChecksFile);
    private readonly Queue<string> _checkQueue = new();
    /// <summary>
    /// Queued guest messages as name and text pairs; SetBusy schedules RunGuestQueueAsync when a
    /// turn ends with entries still waiting.
    /// </summary>
    private readonly Queue<(string name, string text)> _guestQueue = new();
    /// <summary>
    /// A capacity of one means only one holder at a time can pass this gate.
    /// </summary>
    private readonly SemaphoreSlim _oneUpload = new(1, 1);
    /// <summary>
    /// Fires every 30 seconds to show due reminders; its handler is attached and the timer started
    /// only in the Shown handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer _reminderClock = new() { Interval = 30_000 };
    private string _leftOut = "";
    private readonly SemaphoreSlim _oneQuestion = new(1, 1);
    /// <summary>
    /// Starts with one empty agent list, so the first entry exists before any choices are found.
    /// </summary>
    private readonly List<IReadOnlyList<Agent>> _editorChoices = [Array.Empty<Agent>()];
    private readonly ToolTip _tips = new();

    /// <summary>
    /// The room currently displayed; SendAsync compares it with the Symposium's current room after
    /// a turn.
    /// </summary>
    private string _shown = "main";

    /// <summary>
    /// Ticks once a second and redraws the speaking indicator from _speaking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
    /// <summary>
    /// Each window starts on a fresh transcript path, which becomes the Symposium's Discussion and
    /// the key for saved referee boards.
    /// </summary>
    private string _transcriptFile = NewTranscriptPath();

    /// <summary>
    /// The Symposium is configured from the settings before any control is built, because the
    /// header, access and event handlers below all read its state.
    /// </summary>
    public MainForm()
    {
        Text = "QuaveRio";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(720, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = _p.Window;
        ForeColor = _p.Text;
        _bold = new Font(Font, FontStyle.Bold);
        _code = new Font("Consolas", 9.5f);

        var userName = UserFirstName();
        IReadOnlyList<Agent> agents;
        // With Taste off, three fixed connectors are joined by MoreAgents; with it on, the whole
        // list comes from ZenrilioTaste.Agents for this machine's fingerprint.
        if (!_settings.Taste)
            agents = new Agent[]
            {
                new() { Name = "Claude", Connector = new ClaudeCodeConnector() },
                new() { Name = "Codex", Connector = new CodexConnector() },
                new() { Name = "Gemini", Connector = new GeminiConnector() },
            }.Concat(MoreAgents()).ToList();
        else
            agents = ZenrilioTaste.Agents(PcFingerprint.Current, null);

        _symposium = new Symposium(userName, agents)
        {
            Folder = Directory.Exists(_settings.Folder) ? _settings.Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            HandOffLimit = Math.Clamp(_settings.HandOffLimit, 0, 10),
            Posture = DiscussionControls.Posture(_settings.Posture),
            ReplyStyle = DiscussionControls.ReplyStyle(_settings.ReplyStyle),
            RotateFirst = _settings.RotateFirst,
            NothingToAdd = _settings.NothingToAdd,
            ReadAnywhere = _settings.ReadAnywhere,
            ContextStore = Settings.ContextFolder,
            AttachmentFolder = AttachmentFolder,
            AskFirst = _settings.AskFirst,
            Sessions = new ClaudeSessions(Settings.ClaudeSessionsFile),
            Reminders = _reminders,
            Discussion = _transcriptFile,
        };
        _p.Person = _symposium.UserName;
        _symposium.Helpers = _settings.Helpers;
        _symposium.ReviewChanges = _settings.ReviewChanges;
        _symposium.Approve = AskPersonAsync;
        _symposium.SignInAgain = SignInAgainAsync;
        // Only servers whose names appear in ApprovedTools, compared without regard to case, reach
        // the Symposium; a server named "Search" matches an approved "search".
        _symposium.Tools = ToolServers.Find()
            .Where(t => _settings.ApprovedTools.Contains(t.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        foreach (var agent in _symposium.Agents)
        {
            // The agent named Claude gets ClaudeApiKey; every other authenticated connector gets
            // CodexApiKey.
            if (agent.Connector is IAuthenticatedConnector authenticated)
                authenticated.Authentication.UseApiKey = agent.Name == "Claude" ? _settings.ClaudeApiKey : _settings.CodexApiKey;
            // An agent starts enabled only when its connector reports no problem and its name is
            // not on the Disabled list.
            agent.Enabled = agent.Connector.Problem is null && !_settings.Disabled.Contains(agent.Name);
            // An unknown saved model id falls back to the content's default model.
            if (agent.Connector is GeminiConnector gemini)
                gemini.Model = Content.Current.GeminiModels.Any(m => m.Id == _settings.GeminiModel)
                    ? _settings.GeminiModel : Content.Current.GeminiDefault;
        }
        FindChoices();

        // The saved referee is restored only if an agent of that name exists with no connector
        // problem; otherwise no referee is set.
        var referee = _symposium.Agents.FirstOrDefault(a => a.Name == _settings.Referee && a.Connector.Problem is null);
        if (referee is not null) _symposium.SetReferee(referee, true);

        _header = new HeaderBar(_p) { Dock = DockStyle.Top, Height = LogicalToDeviceUnits(64) };
        _header.HeightNeeded += h =>
        {
            // Ignores zero or negative requests and differences of one pixel or less, so small
            // rounding differences don't cause another resize.
            if (h > 0 && Math.Abs(_header.Height - h) > 1) _header.Height = h;
        };
        _header.Clicked += HeaderClicked;

        _rail = new RailBar(_p) { Dock = DockStyle.Left, Width = LogicalToDeviceUnits(224) };
        _rail.Clicked += RailClicked;

        _chat = new ChatView(_p, AttachmentFolder) { Dock = DockStyle.Fill };
        _chat.LinkClicked += OpenLink;
        // Action strings are matched in order, so "fs:site" is handled before the general "fs:"
        // prefix. "fs:42" opens id 42, and "share:2" shows the share menu for index 2 at the
        // cursor.
        _chat.ActionClicked += act =>
        {
            if (act == "stop") _symposium.Stop();
            else if (act == "undo") UndoTurnAsync();
            else if (act == "changes") ShowChanges();
            else if (act == "tour") StartTour();
            else if (act == "taste") EnterTaste();
            else if (act == "fs:site") OpenLink("https://archive-service.example/");
            else if (act.StartsWith("fs:", StringComparison.Ordinal) && long.TryParse(act[3..], out var id)) FileSquirrelLink.Open(id);
            else if (act.StartsWith("share:", StringComparison.Ordinal) && int.TryParse(act[6..], out var index))
                ShowMenu(_chat, _chat.PointToClient(Cursor.Position), ShareMenu(index));
        };
        var chatPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0), BackColor = _p.Window };
        chatPanel.Controls.Add(_chat);

        _board = new RefereeView(_p) { Dock = DockStyle.Fill };
        _board.Changed += () => ShareBoard(null);
        _board.SourceClicked += GoToMessage;
        _board.RefreshClicked += () => _symposium.UpdateBoardAsync(true);
        _board.UndoClicked += () => UndoTurnAsync();
        _board.StepAction += OnStepAction;
        var boardPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0), BackColor = _p.Window };
        boardPanel.Controls.Add(_board);

        // Panel2 is fixed, so the board keeps its width when the window resizes and the chat takes
        // the change.
        _split = new SplitContainer { Dock = DockStyle.Fill, BackColor = _p.Border, SplitterWidth = 4, FixedPanel = FixedPanel.Panel2 };
        _split.Panel1.BackColor = _p.Window;
        _split.Panel2.BackColor = _p.Window;
        _split.Panel1.Controls.Add(chatPanel);
        _split.Panel2.Controls.Add(boardPanel);

        _mentions = new MentionBar(_p) { Dock = DockStyle.Top, Height = LogicalToDeviceUnits(40) };
        _mentions.HeightNeeded += h =>
        {
            if (h > 0 && Math.Abs(_mentions.Height - h) > 1) _mentions.Height = h;
        };
        _mentions.Clicked += (act, _) =>
        {
            // Strips the eight-character "mention:" prefix, so "mention:X" mentions X.
            if (act.StartsWith("mention:", StringComparison.Ordinal)) Mention(act[8..]);
        };

        _input = new MessageInput(_p) { Dock = DockStyle.Fill, AttachmentFolder = AttachmentFolder };
        _input.SendRequested += () => SendAsync();
        _input.Failed += () => _symposium.Note("The message box couldn't start, so there's nowhere to type. Close QuaveRio and start it again; if it keeps happening, restarting Windows usually clears it.");
        _board.OptionChosen += (question, option) =>
        {
            // Turns a board option into a sentence in the input; question "Which layout?" with
            // option "Two columns" inserts: On "Which layout": Two columns.
            _input.Insert($"On \"{question.TrimEnd('?', '.')}\": {option}. ");
            _input.FocusBox();
        };

        _send = Flat("Send", () => SendAsync(), true);
        _stop = Flat("Stop now", () => _symposium.Stop(), false);
        _stop.Visible = false;
        // Disables itself and shows "Stopping…" until SetBusy restores its text and enables it
        // again.
        _stopAfter = Flat(StopAfterText, () =>
        {
            _symposium.StopAfterThisOne();
            _stopAfter.Text = "Stopping…";
            _stopAfter.Enabled = false;
        }, false);
        _stopAfter.Visible = false;
        _tips.SetToolTip(_stopAfter, "The AI answering finishes its answer; nobody after it goes, and it's back to you.");
        _tips.SetToolTip(_stop, "Stops the AI answering straight away (its answer so far is lost), and anyone after it.");

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 0, 6, 0) };
        buttons.Controls.AddRange([_send, _stopAfter, _stop]);
        // Once handles exist, all three buttons take the widest preferred width, so swapping Send
        // for the stop buttons keeps the same size. The panel then holds one such button plus
        // margins and padding.
        buttons.HandleCreated += (_, _) =>
        {
            Button[] all = [_send, _stopAfter, _stop];
            var width = all.Max(b => b.PreferredSize.Width);
            foreach (var b in all)
            {
                b.AutoSize = false;
                b.Size = new Size(width, b.PreferredSize.Height);
            }
            buttons.AutoSize = false;
            buttons.Width = buttons.Padding.Horizontal + _send.Margin.Horizontal + width;
        };

        var inputRow = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(12, 4, 12, 12) };
        int? baseHeight = null;
        _input.TallChanged += tall =>
        {
            // The height is captured on the first change, so going tall adds 44 logical units to
            // the original height each time rather than stacking.
            baseHeight ??= inputRow.Height;
            inputRow.Height = baseHeight.Value + (tall ? LogicalToDeviceUnits(44) : 0);
        };
        inputRow.Controls.Add(_input);
        inputRow.Controls.Add(buttons);

        _bottom = new Panel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = _p.Surface };
        _bottom.Controls.Add(inputRow);
        _bottom.Controls.Add(_mentions);

        _approvalTitle = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 26, Font = _bold, ForeColor = _p.WarningText,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
        };
        _approvalDetail = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Window, ForeColor = _p.Text, Font = _code,
        };
        // Each button completes the pending answer if there is one; TrySetResult ignores clicks
        // after the first answer.
        _allow = Flat("Allow", () => _answer?.TrySetResult(Answer.Allow), true);
        _allowHere = Flat("Allow for this discussion", () => _answer?.TrySetResult(Answer.AllowForDiscussion), false);
        _deny = Flat("Deny", () => _answer?.TrySetResult(Answer.Deny), false);
        var approvalButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 0, 0, 0), BackColor = _p.WarningBack,
        };
        approvalButtons.Controls.AddRange([_allow, _allowHere, _deny]);
        var approvalBody = new Panel { Dock = DockStyle.Fill, BackColor = _p.WarningBack };
        approvalBody.Controls.Add(_approvalDetail);
        approvalBody.Controls.Add(approvalButtons);
        _approval = new Panel { Dock = DockStyle.Top, Height = 220, Padding = new Padding(12, 6, 12, 8), BackColor = _p.WarningBack, Visible = false };
        _approval.Controls.Add(approvalBody);
        _approval.Controls.Add(_approvalTitle);
        _bottom.Controls.Add(_approval);

        _page = new SettingsView(_p) { Dock = DockStyle.Fill, Visible = false };
        _page.Clicked += PageClicked;

        // Docked controls lay out from the last added, so the header takes the top and the bottom
        // panel the bottom. The split fills the rest, with the settings page over the same area.
        // The rail is added after the content so it takes the left edge first.
        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(_page);
        content.Controls.Add(_split);
        content.Controls.Add(_bottom);
        content.Controls.Add(_header);
        Controls.Add(content);
        Controls.Add(_rail);

        Resize += (_, _) => FitRail();
        FitRail();
        ShowTitle();
        ShowAccess();

        // Each new message is shown, the transcript saved and the left-out note refreshed; only
        // agent messages refresh the steps.
        _symposium.MessageAdded += m => OnUi(() =>
        {
            Append(m, true);
            Save();
            ShowLeftOut();
            if (m.Kind == MessageKind.Agent) ShowSteps();
        });
        _symposium.AnalysisFinished += _ => OnUi(SaveAnalyses);
        _symposium.EditTurnFinished += (agent, fromUtc) => OnUi(() => TellFileSquirrelAsync(agent, fromUtc));
        _symposium.ContextProposed += _ => OnUi(() =>
        {
            ShowContextButton();
            Alert("A context suggestion is waiting", "An AI suggested an addition to the standing context. Approve or reject it in Context.");
        });
        _symposium.Speaking += a => OnUi(() => ShowSpeaking(a));
        _symposium.BoardUpdated += board => OnUi(() =>
        {
            _board.Show(board, board.Referee);
            // The board is saved under the current transcript path, so each discussion keeps its
            // own board.
            _boards.Save(_transcriptFile, board);
        });
        _symposium.Refereeing += updating => OnUi(() =>
        {
            _board.SetUpdating(updating);
            _refereeUpdating = updating;
            ShowHeader();
        });
        _symposium.ReviewUpdated += review => OnUi(() =>
        {
            _board.SetReview(review);
            ShowCommitButton();
        });

        _clock.Tick += (_, _) => ShowSpeaking(_speaking);
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Load += (_, _) => ShowReferee();
        _split.SizeChanged += (_, _) => FitBoard(false);
        Shown += (_, _) =>
        {
            // Resumes the last discussion when that setting is on and the file still exists;
            // sign-ins are checked only when nothing was resumed.
            if (_settings.ResumeLast && _settings.LastDiscussion is { } last && File.Exists(last))
                Open(last, true);
            ShowDueReminders(true);
            ShowBeta();
            RefreshTasteAsync();
            if (!(_settings.ResumeLast && _settings.LastDiscussion is { } resumed && File.Exists(resumed)))
                CheckSignInsAsync();
            if (_settings.Browser && BrowserTool.Problem is null) StartBrowserAsync(true);
            _reminderClock.Tick += (_, _) => ShowDueReminders(false);
            Content.Changed += () => OnUi(ContentChanged);
            // First fires after 15 seconds, then every hour (3,600,000 ms); updates are checked
            // only when none is recorded or the last check is more than a day old.
            var updates = new System.Windows.Forms.Timer { Interval = 15_000 };
            updates.Tick += (_, _) =>
            {
                updates.Interval = 3_600_000;
                ShowBeta();
                if (_settings.LastUpdateCheck is not { } checkedAt || DateTime.Now - checkedAt > TimeSpan.FromDays(1))
                    CheckUpdatesAsync(false);
                CheckKeyAsync();
            };
            updates.Start();
            _reminderClock.Start();
            ActiveControl = _input;
        };
        FormClosing += WindowClosing;
    }

    /// <summary>
    /// Attachments sit beside the transcripts, so messages link to them by the relative path
    /// "attachments/".
    /// </summary>
    private static string AttachmentFolder => Path.Combine(Settings.TranscriptFolder, "attachments");

    private async Task SendAsync()
    {
        var text = _input.Text.Trim();
        var attached = _input.Attachments;
        // Does nothing while a turn runs or when there is neither text nor an attachment; a stop
        // reason is noted instead of sending.
        if (_symposium.Busy || (text.Length == 0 && attached.Count == 0)) return;
        var stopped = _symposium.Stopped;
        if (stopped is not null) { _symposium.Note(stopped); return; }
        if (_settings.Taste) Licence.CountTaste(_settings, _transcriptFile); else Licence.Count(_settings, _transcriptFile);

        if (attached.Count > 0)
        {
            int picture = 0;
            // Pictures are numbered in order and files get a clip label. Two pictures and
            // "a[1].txt" give picture 1, picture 2 and "a(1).txt", because square brackets would
            // end the link text early.
            text = text + (text.Length > 0 ? "\n\n" : "") + string.Join("\n", attached.Select(a => a.Picture
                ? $"![picture {++picture}](attachments/{a.File})"
                : $"[📎 {a.Name.Replace("[", "(").Replace("]", ")")}](attachments/{a.File})"));
        }
        _input.ClearText();
        SetBusy(true);
        // The message count before the turn lets AlertAnswered pick out what arrived during it.
        var before = _symposium.Messages.Count;
        try
        {
            // Sends to each member only when that mode is on and the current room has a group.
            if (_toEach && _symposium.GetRoom(_symposium.CurrentRoom).Group is not null) await _symposium.SendToEachAsync(text);
            else await _symposium.SendAsync(text);
        }
        finally
        {
            // Runs even when sending throws, so the buttons come back; AlertAnswered and the taste
            // refresh are skipped in that case.
            SetBusy(false);
            if (_shown != _symposium.CurrentRoom) ShowRoom(_symposium.CurrentRoom);   // the turn moved to another room
            _input.FocusBox();
        }
        AlertAnswered(before);
        RefreshTasteAsync();
    }

    /// <summary>
    /// Also resets the stop-after button, which its own click had disabled and relabelled.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _send.Enabled = !busy;
        _send.Visible = !busy;
        _stop.Visible = busy;
        _stopAfter.Visible = busy;
        _stopAfter.Text = StopAfterText;
        _stopAfter.Enabled = true;
        _busy = busy;
        ShowAccess();
        if (_page.Showing == "settings") ShowSettings(false);
        if (!busy && _guestQueue.Count > 0)
            BeginInvoke(new Action(() => RunGuestQueueAsync()));
    }

    /// <summary>
    /// Checks run in order: a choice already under way, the referee among the chosen, a write
    /// refusal for the folder, then several projects. Each refusal leaves the editors unchanged and
    /// calls ShowAccess.
    /// </summary>
    private async Task ChooseEditorAsync(IReadOnlyList<Agent> chosen)
    {
        if (_choosingEditor) return;
        var referee = _symposium.Referee;
        if (referee is not null && chosen.Contains(referee))
        {
            ShowAccess();
            _symposium.Note($"{referee.Name} is the referee, so it can't edit. Choose another referee (or None) first, or another editor.");
            return;
        }
        if (chosen.Count > 0)
        {
            var refused = Symposium.WriteRefusal(_symposium.Folder);
            if (refused is not null)
            {
                ShowAccess();
                _symposium.Note($"Write mode stays off: {refused}");
                BeginInvoke(new Action(() => MessageBox.Show(this, refused, "Write mode stays off",
                    MessageBoxButtons.OK, MessageBoxIcon.Information)));
                return;
            }
        }
        // Asks only when at least one editor is chosen, several projects are not yet allowed and
        // the folder holds projects.
        if (chosen.Count > 0 && !_symposium.SeveralProjectsAllowed
            && Symposium.Projects(_symposium.Folder).Count > 0)
        {
            ShowAccess();
            var folder = _symposium.Folder;
            // The folder is captured now so AllowSeveralProjects can tell whether the folder
            // changed before its dialog opened.
            BeginInvoke(new Action(() => AllowSeveralProjects(chosen, folder)));
            return;
        }
        // The flag is set only after every check passes, and the finally block clears it even if
        // setting editors throws.
        _choosingEditor = true;
        ShowHeader();
        try
        {
            await _symposium.SetEditorsAsync(chosen);
        }
        finally
        {
            _choosingEditor = false;
            ShowAccess();
        }
    }

    /// <summary>
    /// The dialog defaults to No. On Yes, a permission that throws InvalidOperationException is
    /// noted and ends the attempt; otherwise ChooseEditorAsync runs again from the top, so every
    /// check applies again.
    /// </summary>
    private void AllowSeveralProjects(IReadOnlyList<Agent> chosen, string folder)
    {
        if (!Symposium.SameFolder(folder, _symposium.Folder)) return;   // switched while we waited
        var folders = Symposium.Folders(folder);
        if (MessageBox.Show(this, $"{folder} holds several projects. Allowing changes here covers everything in it, all {folders.Count} folders:\n\n{string.Join("\n", folders)}\n\nAllow changes anywhere in these folders? This lasts until you choose another folder.",
            "Several projects", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        { _symposium.Note("Write mode stays off: you didn't allow changes across several projects."); return; }
        try { _symposium.AllowSeveralProjects(folder); }
        catch (InvalidOperationException ex) { _symposium.Note($"Write mode stays off: {ex.Message}"); ShowAccess(); return; }
        ChooseEditorAsync(chosen);
    }

    /// <summary>
    /// Returns the suffix ", freely" when AskFirst is off, otherwise ", asking first".
    /// </summary>
    private string Mode()
        => !_symposium.AskFirst ? ", freely"
            : ", asking first";
}
