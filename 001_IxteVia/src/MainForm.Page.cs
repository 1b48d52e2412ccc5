/*
 * Builds the settings page as named sections of SettingRow entries and carries out the action of
 * each row that is clicked. ShowSettings reads the current state of _symposium, _settings, the
 * licence, the Gemini key source and the content data, builds the rows, and hands them to _page.
 * While _settings.Taste is on, it builds a shorter set of sections. PageClicked receives a row's
 * action string. It sends prefixed actions to other handlers, and most other cases change a
 * setting and then fall through to one Save and one fresh ShowSettings. CheckUpdatesAsync and
 * ContentChanged redraw the page too, but only while _page.Showing is "settings".
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IxteVia;

// The settings page: what it shows, and what its rows do when clicked.
internal sealed partial class MainForm
{
    /// <summary>
    /// Rebuilds the sections from current state on each call instead of patching rows, so a handler
    /// only needs to call it after a change. fresh is passed unchanged to _page.ShowSettings.
    /// </summary>
    private void ShowSettings(bool fresh = false)
    {
        // Only the first agent whose connector is a GeminiConnector is used. If there is none,
        // gemini is null and the Gemini section keeps only its data-use note.
        var geminiAgent = _symposium.Agents.FirstOrDefault(a => a.Connector is GeminiConnector);
        var gemini = geminiAgent?.Connector as GeminiConnector;

        // A row's fourth argument is the action string that PageClicked receives on a click. Here
        // "handoffs" opens a menu and "resume" flips a stored flag.
        var discussion = new List<SettingRow>
        {
            new("choice", "Hand-offs between AIs",
                "How many times the AIs may pass the floor to each other with @Name before it comes back "
                + "to you.", "handoffs", _symposium.HandOffLimit.ToString()),
            new("toggle", "Carry on last discussion at start",
                "On: QuaveRio opens with the discussion you used last. Off: it starts a new one.",
                "resume", null, _settings.ResumeLast),
        };

        // The note row has an empty action, which PageClicked's default case ignores because it
        // doesn't start with "tool:".
        var geminiRows = new List<SettingRow>
        {
            new("note", "API key only — Google's data use",
                "With unpaid Gemini API usage, Google may use prompts and replies to improve its products, and "
                + "human reviewers may read them. Don't send sensitive or confidential information with unpaid "
                + "usage. With paid services, Google says prompts and replies aren't used to improve its "
                + "products. Check your project's billing and Google's terms; QuaveRio cannot tell whether "
                + "your key uses paid services.", ""),
        };
        if (gemini is not null)
        {
            // Read once, so the key row and the unavailable test below both use the same source
            // value.
            string? source = GeminiKey.Source;
            // A Problem counts as unavailable only when a key source exists. With source null, a
            // Problem adds no warning row, only the "Not set up" key row.
            bool unavailable = gemini.Problem is not null && source is not null;
            // inUse disables replacing or removing a stored key while this agent is the referee or
            // one of the editors. Inside this branch geminiAgent is never null, because gemini
            // came from it.
            bool inUse = geminiAgent == _symposium.Referee || _symposium.Editors.Contains(geminiAgent);
            // The key row depends on where the key came from: "zenrilio" (stored by this app),
            // "windows" (the GEMINI_API_KEY variable), or anything else, including null, meaning
            // none.
            geminiRows.Add(source switch
            {
                "zenrilio" => new SettingRow("button", "Gemini's key",
                    "Gemini signs in with an API key from Google. Yours is kept encrypted for your Windows "
                    + "account on this PC, and only given to Gemini.",
                    "gemini:key", "Added in QuaveRio", false, "Replace…", "gemini:remove", "Remove",
                    !_busy && !inUse,
                    _busy ? "Wait until the AIs have finished (or Stop them)."
                        : inUse ? "Gemini is the referee or may edit: choose another first." : null),
                "windows" => new SettingRow("button", "Gemini's key",
                    "Gemini signs in with an API key from Google. Yours is saved in Windows' settings "
                    + "(GEMINI_API_KEY). Adding one here takes its place, for QuaveRio only.",
                    "gemini:key", "From Windows' settings", false, "Add key…", null, null, !_busy),
                _ => new SettingRow("button", "Gemini's key",
                    "Gemini signs in with an API key from Google, free to create. Add one to bring Gemini "
                    + "into the room.",
                    "gemini:key", "Not set up", false, "Add key…", null, null, !_busy, null, true),
            });
            // The warning row carries the Problem text as its detail and has an empty action, so
            // clicking it does nothing.
            if (unavailable)
                geminiRows.Add(new SettingRow("note", "Gemini isn't available", gemini.Problem, "",
                    null, false, null, null, null, true, null, true));
            // The model choice is offered only when there is no Problem. Its text joins "Name:
            // Tip" for each listed model with a non-empty tip; for example, models A (tip "fast")
            // and B (no tip) give "A: fast Also on…". The value is the display name for
            // gemini.Model.
            if (gemini.Problem is null)
                geminiRows.Add(new SettingRow("choice", "Gemini model",
                    string.Join(" ", Content.Current.GeminiModels.Where(m => m.Tip.Length > 0)
                        .Select(m => m.Name + ": " + m.Tip)) + " Also on Gemini's chip at the top.",
                    "gemini", Content.Current.GeminiName(gemini.Model)));
        }

        // The "reads" row is disabled while _busy and shows the waiting reason. PageClicked also
        // returns early on "reads" when _busy, so a stray click changes nothing.
        var safety = new List<SettingRow>
        {
            new("toggle", "Second opinion on changes",
                "After each turn in which the editor changed files, the other AIs review exactly what "
                + "changed and say OK or what concerns them. It's noted in the discussion and on the "
                + "referee's board, and Commit asks first if there's a concern. Needs the folder to be in a "
                + "git project.", "review", null, _settings.ReviewChanges),
            new("choice", "Reviewers may read",
                "Where the AIs that aren't editing may read. Claude follows this; Codex's sandbox lets it "
                + "read anywhere either way; Gemini reads the folder only. Never wider while someone edits.",
                "reads", _symposium.ReadAnywhere ? "Anywhere" : "The folder only", false, null, null, null,
                !_busy, _busy ? "Wait until the AIs have finished (or Stop them)." : null),
        };

        // When BrowserTool.Problem is set, its text replaces the description and the toggle shows
        // off and disabled, even if _settings.Browser is stored as true. PageClicked ignores
        // "browser" in that state.
        var tools = new List<SettingRow>
        {
            new("toggle", "Browser",
                BrowserTool.Problem ?? "Claude and Gemini may use QuaveRio's own Edge window, with none of "
                + "your browser's sign-ins. A website not yet allowed asks you first; typing, forms and "
                + "anything that sends, submits, buys or deletes always ask. Scripts and uploads are refused.",
                "browser", null, _settings.Browser && BrowserTool.Problem is null, null, null, null,
                BrowserTool.Problem is null, null, BrowserTool.Problem is not null),
            new("toggle", "Helpers",
                "For wide searches, Claude may start up to 4 read-only helpers a turn (3 at once). They never "
                + "change files, run commands or use the web. They cost extra: each reads on its own.",
                "helpers", null, _settings.Helpers),
            new("note", "Approved tools", _found.Count == 0
                ? "None found. Tools you add to the Claude app or to Claude Code (tool servers that run on "
                  + "this PC) show here to approve."
                : "The tools set up for your Claude, on this PC. A ticked one is offered only while "
                  + "Claude is the editor and asking first, and each use still comes to you to allow. "
                  + "Codex and Gemini never get them.", ""),
        };
        // Adds one tick row per found tool, in _found order, with action "tool:" plus its name.
        // The detail is the command followed by its args joined with spaces; for example, command
        // "run" with args ["a","b"] gives "run a b  ·  from <source>". The tick is set when
        // ApprovedTools holds the name, ignoring case.
        tools.AddRange(_found.Select(t => new SettingRow("tick", t.Name,
            t.Command + (t.Args.Count > 0 ? " " + string.Join(" ", t.Args) : "")
            + "  ·  from " + t.Source, "tool:" + t.Name,
            null, _settings.ApprovedTools.Contains(t.Name, StringComparer.OrdinalIgnoreCase))));

        // The current folder keys the per-folder lookups for the decision log and the decision
        // record folder.
        string folder = _symposium.Folder;
        // decisionLog is the entry for this folder, or null. When it is null, the decision row's
        // text gets no extra sentence.
        string? decisionLog = Settings.ForFolder(_settings.DecisionLogs, folder);

        // The free taste shows only what applies to it.
        if (_settings.Taste)
        {
            // _tasteLeft is a nullable count. With 12 the sentence ends ": 12 replies left."; with
            // no value it ends with a bare period.
            string left = _tasteLeft is { } remaining ? $": {remaining} replies left." : ".";
            var tasteSections = new List<SettingSection>
            {
                new("discussion", "The discussion", discussion),
                new("taste", "Free taste", new List<SettingRow>
                {
                    new("button", "Free taste",
                        "GPT, Gemini and Mistral, answered with DalneVia's keys through QuaveRio's server, "
                        + "which passes your messages to OpenAI, Google and Mistral and doesn't keep them. "
                        + "Up to 3 discussions and 60 replies on this PC" + left
                        + " Your own AIs (Claude, ChatGPT, Gemini with your sign-ins or keys, and more) come "
                        + "back when you leave the taste; then your next 5 discussions are free, and it's "
                        + "$4.99 once.",
                        "taste:leave", $"{_settings.TasteDiscussions.Count} of 3 discussions used", false,
                        "Use my own AIs…", null, null, !_busy),
                }),
                new("updates", "Updates", UpdateRows()),
                new("saved", "Where things are saved", new[]
                {
                    new SettingRow("button", "Discussions",
                        "Every discussion, as Markdown, once you've said something in it.",
                        "open:discussions", PathShown(Settings.TranscriptFolder), false, "Open folder"),
                }),
            };
            // Taste mode stops here, so the licence, sign-in, safety, tools, alerts and sharing
            // sections are never shown. The row lists built above are simply dropped.
            _page.ShowSettings(tasteSections, fresh);
            return;
        }

        // The discussion section always comes first in the full page.
        var sections = new List<SettingSection> { new("discussion", "The discussion", discussion) };
        // The licence section is added only when Licence.HasTrial is true, and then it sits
        // second.
        if (Licence.HasTrial)
            sections.Add(new SettingSection("licence", "QuaveRio licence", LicenceRows()));
        // Sections appear in the order listed here. The share row reads "Off", or "On: " with
        // _share.Address, and its button text changes to match.
        sections.AddRange(new List<SettingSection>
        {
            new("claude", "Claude", AuthenticationRows("Claude")),
            new("codex", "Codex", AuthenticationRows("Codex")),
            new("gemini", "Gemini", geminiRows),
            new("more", "More AIs", MoreAiRows()),
            new("safety", "Safety and reviews", safety),
            new("tools", "Claude's tools", tools),
            new("alerts", "Alerts", new[]
            {
                new SettingRow("toggle", "Alert me when I'm away",
                    "While you're in another window: a sound, a Windows notification and the taskbar "
                    + "flashing when the AIs finish, when a guest writes, or when something needs you "
                    + "(an approval, a question for you, a context suggestion).",
                    "alerts", null, _settings.Alerts),
            }),
            new("sharing", "Sharing", new[]
            {
                new SettingRow("button", "Invite guests",
                    "A web page on your local network (or a private VPN) where guests follow the discussion "
                    + "and write messages the AIs answer, each under their own name. No folder, editor, "
                    + "approvals or settings. Also Invite, at the top.",
                    "share", _share is null ? "Off" : "On: " + _share.Address, false,
                    _share is null ? "Start sharing…" : "Code, or stop…"),
            }),
            new("updates", "Updates", UpdateRows()),
            new("saved", "Where things are saved", new[]
            {
                new SettingRow("button", "Discussions",
                    "Every discussion, as Markdown, once you've said something in it.",
                    "open:discussions", PathShown(Settings.TranscriptFolder), false, "Open folder"),
                new SettingRow("button", "Daily log (from Log today)",
                    "Where Log today adds the day's file, one a day, named by its date.",
                    "change:log", PathShown(LogFolder), false, "Change…", "open:log", "Open folder"),
                new SettingRow("button", "Decision records for this folder (from Decision record)",
                    "Where Decision record saves, for " + ShortFolder(folder, 32) + "."
                    + (decisionLog is null ? "" : " Decisions are also added to " + PathShown(decisionLog) + "."),
                    "change:decisions", PathShown(DecisionFolder(folder)), false, "Change…",
                    "open:decisions", "Open folder"),
            }),
        });
        // The full page also passes fresh through unchanged.
        _page.ShowSettings(sections, fresh);
    }

    // The licence section: a refused key, a bought copy, or the trial.
    private List<SettingRow> LicenceRows()
    {
        // Three outcomes are checked in order: a refused key, then a bought key, then the trial.
        // The first needs both a current key and a reason from Refused; a key without a reason
        // falls through to the bought row.
        if (Licence.Current(_settings) is { } refusedKey && Licence.Refused(_settings) is { } why)
            return
            [
                new SettingRow("button", "Key not in use", why + " Key for " + refusedKey.Name + ".",
                    "licence:key", "Back on the trial", false, "Enter key…", "licence:buy", "Buy ($4.99, once)",
                    true, null, true),
            ];
        // key.Covers("suite1") appends one more sentence. IssuedUtc is formatted as day, short
        // month name and four-digit year.
        if (Licence.Current(_settings) is { } key)
            return
            [
                new SettingRow("button", "Bought",
                    $"Thank you. QuaveRio 1.x is yours: no limit on discussions or hand-offs. Key for {key.Name} "
                    + $"({key.Email}), from {key.IssuedUtc:d MMM yyyy}."
                    + (key.Covers("suite1") ? " It's a DalneVia Suite key." : ""),
                    "licence:remove", "QuaveRio 1.x", false, "Remove key"),
            ];
        // The trial count comes from the settings and the current transcript file. Left of 0
        // switches the text, the value ("Used") and the final flag. For example, Left 2 shows "2
        // of 5 trial discussions left" with value "2 left".
        TrialStatus trial = Licence.Status(_settings, _transcriptFile);
        return
        [
            new SettingRow("button", "Trial", trial.Left > 0
                    ? $"{trial.Left} of 5 trial discussions left, with up to 3 hand-offs each. A discussion "
                      + "counts from its first message, and the trial ones can carry on afterwards. Everything "
                      + "else works in full."
                    : "All 5 trial discussions are used. They can carry on, and every discussion stays "
                      + "readable; new ones need QuaveRio bought.",
                "licence:buy", trial.Left > 0 ? $"{trial.Left} left" : "Used", false, "Buy ($4.99, once)",
                "licence:key", "Enter key…", true, null, trial.Left == 0),
        ];
    }

    // Version, the daily check, the content file and, for testers, the beta's end.
    private List<SettingRow> UpdateRows()
    {
        // Content.Current is read once, so every row in this list describes the same content
        // object.
        var current = Content.Current;
        bool newer = current.NewerVersion(AppVersion);
        // hasPage decides whether the second action "update:page" and its "Download page" label
        // exist; both are null otherwise.
        bool hasPage = newer && current.LatestPage.Length > 0;
        // Check now is disabled while _checkingUpdates is set. CheckUpdatesAsync sets that flag
        // before its first redraw, so a check in progress can't be started twice from here.
        var rows = new List<SettingRow>
        {
            new("button", "QuaveRio version", newer
                    ? $"QuaveRio {current.LatestVersion} is out."
                      + (current.LatestNotes.Length > 0 ? " " + current.LatestNotes : "")
                      + " The download page has it."
                    : "QuaveRio checks vendor.example for what's newest. Nothing is sent but the request: no ID, "
                      + "nothing about you or this PC.",
                "update:check",
                newer ? AppVersion + " · " + current.LatestVersion + " is out" : AppVersion + " · the newest",
                false, "Check now", hasPage ? "update:page" : null, hasPage ? "Download page" : null,
                !_checkingUpdates, null, newer),
            new("toggle", "Check for updates once a day", ContentUpdates.Enabled
                    ? "Model lists, links and the places QuaveRio looks for Claude, Codex and Gemini can change "
                      + "without a new QuaveRio. Only updates signed by DalneVia are used."
                    : "Not switched on in this copy yet: it needs DalneVia's signing key built in.",
                "update:auto", null, _settings.CheckUpdates && ContentUpdates.Enabled, null, null, null,
                ContentUpdates.Enabled),
            new("button", "Content",
                "What QuaveRio says and offers that changes more often than QuaveRio: model lists, links, the "
                + "What QuaveRio does cards, where to look for the AI tools. Your changes (a content.json in "
                + "QuaveRio's settings folder) go on top; Reload reads them again.",
                "content:reload", $"Version {current.Version}, {current.Source}", false, "Reload",
                "content:edit", "Edit my changes…"),
        };
        // The testers' note appears only for a state other than NotBeta that also has an end time.
        if (_beta.State != BetaState.NotBeta && _beta.EndsUtc is { } ends)
        {
            // BetaLine() wins when it returns text. Otherwise the end date is shown in local time
            // with _beta.DaysLeft. The sentence about build lifetimes is appended in both cases.
            string line = (BetaLine()
                           ?? $"This beta runs until {ends.ToLocalTime():d MMM yyyy} on this PC ({_beta.DaysLeft} days left).")
                          + " A beta build runs 45 days from its first use, and at most 90 days after it was made; "
                          + "a newer build carries on.";
            // Inserted at index 1, between the version row and the daily-check row. It is flagged
            // when the state is Ending or Ended.
            rows.Insert(1, new SettingRow("note", "Testers' build", line, "", null, false, null, null, null, true,
                null, _beta.State is BetaState.Ending or BetaState.Ended));
        }
        // Set when the user's override file couldn't be applied; the row shows why.
        if (current.OverrideProblem is { } problem)
            rows.Add(new SettingRow("note", "Your changes weren't used", problem, "", null, false, null, null,
                null, true, null, true));
        // _updateResult is set only by a check started from the page, so this row appears after
        // one and carries the time it finished.
        if (_updateResult is { } result)
            rows.Add(new SettingRow("note", "Last check", result, ""));
        return rows;
    }

    private static string AppVersion =>
        typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // Asked: from the Check now button, and the result is shown. Otherwise the daily check, if it's on.
    private async Task CheckUpdatesAsync(bool asked)
    {
        // A running check is never started again. Because && binds tighter than ||, the setting
        // and ContentUpdates.Enabled are tested only when asked is false, so Check now works even
        // with the daily check off.
        if (_checkingUpdates || !asked && (!_settings.CheckUpdates || !ContentUpdates.Enabled))
            return;
        // Set before the redraw so UpdateRows shows Check now disabled during the check.
        _checkingUpdates = true;
        if (_page.Showing == "settings")
            ShowSettings();
        try
        {
            // No cancellation is used. If CheckAsync throws, the lines after it are skipped, so
            // LastUpdateCheck and _updateResult keep their old values.
            string result = await ContentUpdates.CheckAsync(CancellationToken.None);
            // The time is recorded and saved for both asked and daily checks. Only an asked check
            // stores a result line, prefixed with hours and minutes.
            _settings.LastUpdateCheck = DateTime.Now;
            _settings.Save();
            if (asked)
                _updateResult = $"{DateTime.Now:HH:mm}: {result}";
        }
        finally
        {
            // finally clears the flag and redraws even after an exception, so Check now doesn't
            // stay disabled.
            _checkingUpdates = false;
            if (_page.Showing == "settings")
                ShowSettings();
        }
    }

    // New content: a Gemini model that's no longer listed falls back to the default.
    private void ContentChanged()
    {
        // Any Gemini connector whose model id is missing from the new model list is reset to
        // GeminiDefault, so a model that was dropped from the list isn't kept.
        foreach (var gemini in _symposium.Agents.Select(a => a.Connector).OfType<GeminiConnector>())
        {
            if (!Content.Current.GeminiModels.Any(m => m.Id == gemini.Model))
                gemini.Model = Content.Current.GeminiDefault;
        }
        // The header, rail and intro are redrawn on every content change. The settings or about
        // page is redrawn only when it is the page showing.
        ShowHeader();
        ShowRail();
        ShowIntro();
        if (_page.Showing == "settings")
            ShowSettings();
        else if (_page.Showing == "about")
            _page.ShowAbout(Content.Current);
    }

    private void EditContent()
    {
        try
        {
            // The starter file is written only when none exists, so existing changes are never
            // overwritten. CreateDirectory does nothing if AppInfo.Data already exists.
            if (!File.Exists(Content.OverrideFile))
            {
                Directory.CreateDirectory(AppInfo.Data);
                File.WriteAllText(Content.OverrideFile,
                    "{\n  \"comment\": \"Your changes to QuaveRio's content. Add only what you change, e.g. "
                    + "\\\"notice\\\": \\\"Hello\\\". Save, then Settings → Updates → Reload.\"\n}\n");
            }
            // Notepad is started directly, with the path in quotes so spaces in it survive.
            // Disposing the returned Process releases the handle without closing the editor.
            Process.Start(new ProcessStartInfo("notepad.exe", "\"" + Content.OverrideFile + "\"")
            {
                UseShellExecute = false,
            })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Only IO, access and process-start failures are caught and shown as a note; any other
            // exception propagates.
            _symposium.Note("Your content file couldn't be opened: " + ex.Message);
        }
    }

    // A settings row clicked. Toggles and changes are saved and the page shown again.
    private void PageClicked(string act, Rectangle at)
    {
        // Menus open just under the clicked row: its left edge, 2 logical pixels below its bottom,
        // scaled to device units.
        Point below = new(at.Left, at.Bottom + LogicalToDeviceUnits(2));
        // Prefixed actions are handed off and return, so the Save and redraw at the end are
        // skipped for them.
        if (act.StartsWith("auth:", StringComparison.Ordinal))
        {
            AuthenticationClicked(act, below);
            return;
        }

        // One assistant's own options.
        if (act.StartsWith("more:", StringComparison.Ordinal))
        {
            MoreAiClicked(act, below);
            return;
        }

        // Cases that return skip the final Save and redraw; cases that break reach them. Menu
        // cases return because each item saves its own choice when picked.
        switch (act)
        {
            case "back":
                ClosePage();
                return;
            case "notices":
                // The notices file is looked for beside the executable. If it's missing, a message
                // box shows instead of failing.
                string notices = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
                if (File.Exists(notices))
                    Process.Start(new ProcessStartInfo(notices) { UseShellExecute = true })
                        ?.Dispose();
                else
                    MessageBox.Show(this,
                        "The third-party notices file is missing from QuaveRio's folder. Reinstalling QuaveRio puts it back.",
                        "QuaveRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            case "tour":
                StartTour();
                return;
            case "handoffs":
                // Offers 0 to 10 hand-offs. Without a bought licence, counts above 3 are disabled
                // with a reason. The tick marks the limit in use, _symposium.HandOffLimit, not the
                // stored setting.
                var handsMenu = NewMenu();
                bool bought = Licence.Bought(_settings);
                for (int c = 0; c <= 10; c++)
                {
                    // count is copied out of c because a C# for variable is shared across
                    // iterations; each lambda needs its own value.
                    int count = c;
                    bool needsBuy = !bought && count > 3;
                    Add(handsMenu.Items, count.ToString(), () =>
                    {
                        // The stored setting keeps the exact pick, for example 7, while the limit
                        // in use is computed from bought and count.
                        _settings.HandOffLimit = count;
                        // The limit that's actually in use.
                        _symposium.HandOffLimit = ZenrilioTrial.HandOffLimit(bought, count);
                        _settings.Save();
                        ShowIntro();
                    }, _symposium.HandOffLimit == count, !needsBuy,
                        needsBuy ? "The trial allows up to 3. More comes with buying QuaveRio." : null);
                }

                ShowPageMenu(below, handsMenu);
                return;
            case "gemini":
                // Only a Gemini connector with no Problem gets the model menu. Otherwise the click
                // does nothing.
                if (_symposium.Agents.FirstOrDefault(a =>
                            a.Connector is GeminiConnector { Problem: null })?.Connector
                        is GeminiConnector gemini)
                    ShowPageMenu(below, GeminiMenu(gemini));
                return;
            case "reads":
                // Reading scope can't change during a turn, which matches the disabled row.
                if (_busy) return;
                var readsMenu = NewMenu();
                foreach (bool anywhere in new[] { false, true })
                    Add(readsMenu.Items, anywhere
                            ? "Anywhere (never while editing)"
                            : "The folder only",
                        () =>
                        {
                            // The chained assignment keeps the live value and the stored value
                            // equal.
                            _symposium.ReadAnywhere = _settings.ReadAnywhere = anywhere;
                            _settings.Save();
                        },
                        _symposium.ReadAnywhere == anywhere);
                ShowPageMenu(below, readsMenu);
                return;
            case "resume":
                // The plain toggles flip a flag and break, so the final Save writes it and the
                // redraw shows it.
                _settings.ResumeLast = !_settings.ResumeLast;
                break;
            case "review":
                _symposium.ReviewChanges = _settings.ReviewChanges =
                    !_settings.ReviewChanges;
                break;
            case "alerts":
                _settings.Alerts = !_settings.Alerts;
                break;
            case "browser":
                // With a Problem the row is disabled, and this return keeps the stored flag
                // unchanged.
                if (BrowserTool.Problem is not null) return;
                _settings.Browser = !_settings.Browser;
                // The new value decides the step: off stops the browser, on starts it.
                if (!_settings.Browser)
                    StopBrowserAsync();
                else
                    StartBrowserAsync(false);
                break;
            case "helpers":
                // Flips the stored and live values together and notes the new state in the
                // discussion.
                _settings.Helpers = _symposium.Helpers = !_settings.Helpers;
                _symposium.Note(_settings.Helpers
                    ? "Helpers on: for wide searches, Claude can start up to 4 read-only helpers a turn (3 at once). Each shows a note here."
                    : "Helpers off: Claude works alone.");
                break;
            case "share":
                OpenShare();
                break;
            case "licence:buy":
                OpenLink("https://vendor.example/buy/");
                return;
            case "taste:leave":
                LeaveTaste();
                return;
            case "licence:key":
                // The dialog is disposed by using. On OK the licence is applied, and if a key is
                // now current the user is thanked by name. Cancel still reaches Save and the
                // redraw.
                using (var key = new LicenceKeyForm(_settings))
                    if (key.ShowDialog(this) == DialogResult.OK)
                    {
                        ApplyLicence();
                        if (Licence.Current(_settings) is { } info)
                            _symposium.Note("Thank you, " + info.Name +
                                            ": QuaveRio is yours. No more limit on discussions or hand-offs.");
                    }

                break;
            case "licence:remove":
                // Cancel returns with nothing saved. OK removes the key, reapplies the licence,
                // then saves and redraws.
                if (MessageBox.Show(this,
                        "Remove your QuaveRio key from this PC? QuaveRio goes back to the trial " +
                        "until a key is entered again. Keep the key from your email to enter it again.",
                        "Remove key", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) ==
                    DialogResult.OK)
                {
                    Licence.Remove(_settings);
                    ApplyLicence();
                }
                else return;

                break;
            case "update:check":
                // Returns without the final redraw, because CheckUpdatesAsync redraws the page
                // itself at its start and end.
                CheckUpdatesAsync(asked: true);
                return;
            case "update:page":
                OpenLink(Content.Current.LatestPage);
                return;
            case "update:auto":
                _settings.CheckUpdates = !_settings.CheckUpdates;
                break;
            case "content:edit":
                EditContent();
                return;
            case "content:reload":
                Content.Reload();
                return;
            case "gemini:key":
                if (_busy) return;
                // The form is told whether the current key is the one stored by this app.
                // GeminiChanged runs only after OK.
                using (var form = new GeminiKeyForm(GeminiKey.Source == "zenrilio"))
                    if (form.ShowDialog(this) == DialogResult.OK) GeminiChanged();
                break;
            case "gemini:remove":
                // The message depends on a non-empty user-level GEMINI_API_KEY: with one, removal
                // falls back to it; without one, Gemini has no key. Busy or Cancel returns with
                // nothing saved.
                if (!_busy && MessageBox.Show(this,
                        "Remove Gemini's key from QuaveRio? "
                        + (Environment.GetEnvironmentVariable("GEMINI_API_KEY", EnvironmentVariableTarget.User)
                            is { Length: > 0 }
                            ? "Gemini will use the key in Windows' settings instead."
                            : "Gemini leaves the room until a key is added again."),
                        "Remove Gemini's key", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                    == DialogResult.OK)
                {
                    GeminiKey.Remove();
                    GeminiChanged();
                }
                else return;

                break;
            case "open:discussions":
                OpenFolder(Settings.TranscriptFolder);
                return;
            case "open:log":
                OpenFolder(LogFolder);
                return;
            case "open:decisions":
                OpenFolder(DecisionFolder(_symposium.Folder));
                return;
            case "change:log":
                // PickFolder gives null on cancel, which returns without saving.
                if (PickFolder("Where the daily log is kept (one file a day, named by its date)",
                        LogFolder) is { } log)
                    _settings.LogFolder = log;
                else return;
                break;
            case "change:decisions":
                // The chosen folder is stored only for the current folder, through SetForFolder on
                // DecisionFolders.
                if (PickFolder("Where decision records for " + ShortFolder(_symposium.Folder, 32) +
                               " are saved", DecisionFolder(_symposium.Folder)) is { } folder)
                    Settings.SetForFolder(_settings.DecisionFolders, _symposium.Folder, folder);
                else return;
                break;
            default:
                // Any other action, including the empty action of note rows, ends here with no
                // save.
                if (!act.StartsWith("tool:", StringComparison.Ordinal))
                    return;
                // The tool name is what follows the five-character "tool:" prefix.
                string name = act[5..];
                // Clicking toggles approval. RemoveAll drops every match that differs only in
                // case; a count of 0 means the tool wasn't approved, so it is added.
                if (_settings.ApprovedTools.RemoveAll(t =>
                        string.Equals(t, name, StringComparison.OrdinalIgnoreCase)) == 0)
                    _settings.ApprovedTools.Add(name);
                // The approved ones, in the order they were found.
                _symposium.Tools = _found.Where(t =>
                        _settings.ApprovedTools.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                // The note lists the approved tools by name, or says that none are approved.
                _symposium.Note(_symposium.Tools.Count == 0
                    ? "No tools approved: Claude uses only its own (reading and changing files, commands and the web, each asked)."
                    : "Tools approved for Claude: " + string.Join(", ", _symposium.Tools.Select(t => t.Name)) +
                      ". Offered only while Claude is the editor and asking first; you allow each use.");
                break;
        }

        // Every case that breaks ends here: settings are written once, then the page is rebuilt to
        // show the new state.
        _settings.Save();
        ShowSettings();
    }
}
