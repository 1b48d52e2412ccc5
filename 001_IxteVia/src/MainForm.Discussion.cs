using System.Diagnostics;
using System.Net;
using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxteVia;

/// <summary>
/// The window: a room header, the discussion, and whose turn it is to pay attention to.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens QuaveRio's own Edge profile and hands it to the AIs. The first sign-in
    /// is yours, in that window; after that it's remembered. Turning on is enough:
    /// the browser opens when it is first used.
    /// </summary>
    private async Task StartBrowserAsync(bool quiet = false)
    {
        // Never started in the free taste, and a second call while one is running or starting does nothing.
        if (_symposium.Browser is not null || _settings.Taste || _browserStarting)
        {
            return;
        }

        _browserStarting = true;
        try
        {
            var browser = await BrowserTool.StartAsync();
            // Turned off in Settings while it started: it is closed again, not handed to the AIs.
            if (!_settings.Browser)
            {
                await browser.DisposeAsync();
                return;
            }
            _symposium.Browser = browser;

            if (!quiet)
            {
                _symposium.Note("Browser on: Claude and Gemini can use QuaveRio's own Edge window (it opens when first used). New websites, typing and submitting ask you first. Settings turns it off.");
            }

            // The intro is redrawn so its browser badge appears once the browser exists; on
            // failure the intro is left as it was.
            ShowIntro();
        }
        catch (Exception error)
        {
            _symposium.Note("The browser didn't start: " + error.Message);
        }
        finally { _browserStarting = false; }
    }

    /// <summary>Closes the AIs' browser window and takes it from them, and says so.</summary>
    private async Task StopBrowserAsync()
    {
        var browser = _symposium.Browser;

        if (browser is null)
        {
            return;
        }

        // The browser is taken from the engine before it is disposed, so nothing reaches for it
        // while it closes; a second call then finds null and returns.
        _symposium.Browser = null;
        await browser.DisposeAsync();
        _symposium.Note("Browser off: its window is closed, and the AIs no longer have it.");
        ShowIntro();
    }

    /// <summary>The header's Context button: the one-off discussion note first, then the folder's standing context.</summary>
    private void ShowContextButton()
    {
        ShowRail();
        ShowIntro();
    }

    /// <summary>QuaveRio's own statement on this folder, for the chat area's empty and done states.</summary>
    private string ContextNote()
    {
        var context = _symposium.Context;

        if (context is null)
        {
            return "";
        }

        var waiting = context.Pending.Count == 0 ? ""
            : $" {context.Pending.Count} suggestion{(context.Pending.Count == 1 ? "" : "s")} for it wait for you.";

        var discussion = _symposium.DiscussionContext is { Text.Length: > 0 } ? " This discussion also has its own context, sent only here." : "";

        return (context.Text.Length > 0
            ? " This folder's standing context is loaded and goes to every AI in full."
            : " This folder has no standing context yet (Context to add one).") + discussion + waiting;
    }

    /// <summary>Tells everyone how much of the transcript the AIs have stopped carrying, so the quiet shortening isn't surprising.</summary>
    private void ShowLeftOut()
    {
        var left = _symposium.LeftOut;

        _leftOut = left > 0
            ? $"The AIs no longer see the oldest {left} message{(left == 1 ? "" : "s")}"
            : "";

        ShowMentions();
    }

    private static string Names(IReadOnlyList<string> names)
    {
        // With three or more names only the last pair is joined by "and": "A, B and C"; two give
        // "A and B", one gives just the name.
        return names.Count > 2
            ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
            : string.Join(" and ", names);
    }

    private void ShowIntro()
    {
        static string E(string text) => WebUtility.HtmlEncode(text);

        // One checklist line: a small stroke icon and the status.
        static string Line(string icon, string html) =>
            $"<div class=\"line\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{icon}</svg><span>{html}</span></div>";

        // People in the discussion: enabled, available, and not the referee.
        var referee = _symposium.Referee;
        // The referee is left out of who answers, as are disabled agents and any whose connector
        // reports a problem.
        var inRoom = _symposium.Agents.Where(a => !ReferenceEquals(a, referee) && a.Enabled && a.Connector.Problem is null)
                                      .Select(a => a.Name).ToList();
        var people = inRoom.Count == 0
            ? "Nobody answers yet: click a name at the top to bring an AI into the room."
            : $"{Names(inRoom)} {(inRoom.Count == 1 ? "answers" : "answer")}. @Name or @all chooses who; with no @, whoever you asked last. "
              + $"They can pass the floor to each other up to {_symposium.HandOffLimit} time{(_symposium.HandOffLimit == 1 ? "" : "s")} before it's your turn.";

        if (referee is not null)
        {
            people += " " + referee.Name + " referees and keeps the board.";
        }

        // Who may change files here, as the engine reads it.
        var editors = _symposium.Editors;
        var editorNames = Names(editors.Select(a => a.Name).ToList());

        var safety = editors.Count == 0
            ? "They read this folder and change nothing. Choose who may edit under Project and access, at the top."
            : editors.Count > 1
                ? editorNames + " all edit this folder, one at a time" + Mode() + ", and nowhere else."
                : editorNames + " may change files in this folder, and nowhere else" + Mode() + ". The others review.";

        // The folder's standing context, and this discussion's own.
        var context = _symposium.Context;
        // Over 6,000 characters is marked long, for example 7,250 characters shows "7,250
        // characters, long".
        var instructions = context is null || context.Text.Length == 0
            ? "This folder has no standing context yet: Context, in the rail, adds one."
            : $"Each AI is sent this folder's standing context once a discussion, and again when it changes: {context.Text.Length:N0} characters" + (context.Text.Length > ContextForm.LongContext ? ", <span class=\"warn\">long</span>" : "") + ".";

        if (_symposium.DiscussionContext is { Text.Length: > 0 } discussion)
        {
            instructions += $" This discussion also has its own context, sent only here: {discussion.Text.Length:N0} characters.";
        }

        if (context is { Pending.Count: > 0 })
        {
            instructions += $" <span class=\"warn\">{context.Pending.Count} suggestion{(context.Pending.Count == 1 ? "" : "s")} for it wait for you.</span>";
        }

        var lines = "<div class=\"card\"><h3>Ready in " + E(_symposium.Folder) + "</h3>"
            + Line("<path d=\"M9 11a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM3 20c0-3 3-5 6-5s6 2 6 5M17 11a2.5 2.5 0 1 0 0-5M16 15c3 0 5 1.5 5 4\"/>", E(people))
            + Line("<path d=\"M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z\"/>", E(safety))
            + Line("<path d=\"M6 3h9l4 4v14H6z\"/><path d=\"M9 12h7M9 16h7\"/>", instructions);

        // Anyone we tried to add but can't.
        foreach (var missing in _symposium.Agents.Where(a => a.Connector.Problem is not null && !NotAdded(a)))
        {
            lines += Line("<path d=\"M9 11a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM3 20c0-3 3-5 6-5s6 2 6 5M17 11a2.5 2.5 0 1 0 0-5M16 15c3 0 5 1.5 5 4\"/>", $"<span class=\"warn\">{E(missing.Name)} isn't available: {E(missing.Connector.Problem!)}</span>");
        }

        // Where the beta ends, or where the newer build lives - whichever applies.
        if (BetaLine() is { } beta)
        {
            // Falls back to the public site when no latest page is known; BetaLine uses the same
            // fallback, so the link is found in its text.
            var betaPage = Content.Current.LatestPage is { Length: > 0 } boughtPage
                ? boughtPage
                : "https://quaverio.com/";

            // The page address is encoded the same way as the whole line, so Replace finds it
            // inside the encoded text and turns only that address into a link.
            var betaHtml = E(beta).Replace(E(betaPage), $"<a href=\"{E(betaPage)}\">{E(betaPage)}</a>");

            lines += Line("<path d=\"M6 3h9l4 4v14H6z\"/><path d=\"M9 12h7M9 16h7\"/>", "<span class=\"warn\">" + betaHtml + "</span>");
        }

        if (Content.Current.Notice is { Length: > 0 } notice)
        {
            lines += Line("<path d=\"M6 3h9l4 4v14H6z\"/><path d=\"M9 12h7M9 16h7\"/>", "<span class=\"warn\">" + E(notice) + "</span>");
        }

        if (Content.Current.NewerVersion(AppVersion))
        {
            lines += Line("<path d=\"M6 3h9l4 4v14H6z\"/><path d=\"M9 12h7M9 16h7\"/>", "QuaveRio " + E(Content.Current.LatestVersion) + " is out: Settings → Updates.");
        }

        // Free taste: the trial line replaces the "Try it free" offer below.
        if (_settings.Taste)
        {
            lines += Line("<path d=\"M9 11a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM3 20c0-3 3-5 6-5s6 2 6 5M17 11a2.5 2.5 0 1 0 0-5M16 15c3 0 5 1.5 5 4\"/>",
                $"<b>Free taste:</b> GPT, Gemini and Mistral, answered with DalneVia's keys"
                + $"{(_tasteLeft is int tasteLeft ? $": {tasteLeft} of 60 replies left" : "")}"
                + $", in up to 3 discussions ({_settings.TasteDiscussions.Count} used). Your own AIs: Settings → Free taste.");
        }
        else if (inRoom.Count == 0 && _settings.TasteDiscussions.Count < 3)
        {
            lines += "<div class=\"go\"><button data-act=\"taste\" title=\"GPT, Gemini and Mistral, answered with DalneVia's keys: no accounts or keys needed. QuaveRio restarts in the taste.\">Try it free</button>" +
                     "<span>No AI accounts yet? Try QuaveRio free: 3 discussions with GPT, Gemini and Mistral, nothing to set up.</span></div>";
        }

        if (_share is null)
        {
            lines += Line("<path d=\"M9 11a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM3 20c0-3 3-5 6-5s6 2 6 5M17 11a2.5 2.5 0 1 0 0-5M16 15c3 0 5 1.5 5 4\"/>", "Want company? <b>Invite</b>, at the top, lets people on your local network join this discussion from their own computers.");
        }

        if (!_settings.TourSeen)
        {
            lines += "<div class=\"go\"><button data-act=\"tour\" title=\"One part of the window at a time, about a minute. Esc ends it.\">Take the tour</button><span>New here? A minute, one part of the window at a time. ? at the top brings it back.</span></div>";
        }

        if (_symposium.Browser is not null)
        {
            // A small mark with the line, nothing loud: it's here when you look.
            lines += "<div class=\"badge\" title=\"New websites, typing and submitting ask you first. Settings turns it off.\"><svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M3 12h18M12 3c3 3 3 15 0 18M12 3c-3 3-3 15 0 18\"/></svg>Browser on: Claude and Gemini may use QuaveRio's Edge window; new sites ask you first</div>";
        }

        _chat.SetIntro(lines + "</div>");
    }

    /// <summary>
    /// Works out where the beta stands; once it has ended, nothing new is sent.
    /// </summary>
    private void ShowBeta()
    {
        // The start is recorded before Current reads it, so the expiry state is worked out from a
        // saved start.
        BetaExpiry.EnsureStarted(_settings);
        BetaExpiry.Remember(_settings);

        _beta = BetaExpiry.Current(_settings);

        var page = Content.Current.LatestPage;
        var site = page is { Length: > 0 } latest ? latest : "quaverio.com";

        // Set only when the beta has ended and an end date is known; ApplyLicence puts this
        // message ahead of any licence reason, so an ended beta blocks sending even with a bought
        // key.
        _betaStop = _beta.State == BetaState.Ended && _beta.EndsUtc is { } endsUtc
            ? $"This QuaveRio beta ended on {endsUtc.ToLocalTime():d MMM yyyy}, so nothing new is sent to the AIs. Your discussions stay here to read. "
              + $"To carry on, install the newer build: {site}"
            : null;

        // ApplyLicence runs after _betaStop is set, because it reads it to decide whether the
        // engine is stopped.
        ApplyLicence();
        ShowIntro();
    }

    /// <summary>
    /// What the licence allows right now, from what's saved: how many hand-offs an
    /// ordinary discussion gets, and whether QuaveRio will send more at all.
    /// </summary>
    private void ApplyLicence()
    {
        var bought = Licence.Bought(_settings);

        // Only a bought key outside the taste counts as bought here; the saved limit is kept
        // within 0 to 10 before the trial rules apply.
        _symposium.HandOffLimit = ZenrilioTrial.HandOffLimit(
            bought && !_settings.Taste,
            Math.Clamp(_settings.HandOffLimit, 0, 10));

        // The beta message wins; otherwise the taste has its own block rule, and ordinary
        // discussions use the licence's.
        _symposium.Stopped = _betaStop
            ?? (_settings.Taste
                ? Licence.TasteBlocked(_settings, _transcriptFile)
                : Licence.Status(_settings, _transcriptFile).Blocked);

        ShowRail();
    }

    /// <summary>Asks the server how many taste replies remain, for the box's wording. Null until it answers; the box says plainly when there are none left.</summary>
    private async Task RefreshTasteAsync()
    {
        if (!_settings.Taste)
        {
            return;
        }

        var left = await ZenrilioTaste.LeftAsync(PcFingerprint.Current);

        OnUi(() =>
        {
            // A failed query leaves the last known count in place rather than blanking it.
            _tasteLeft = left ?? _tasteLeft;
            ShowIntro();

            if (_page.Showing == "settings")
            {
                ShowSettings(false);
            }
        });
    }

    /// <summary>Moves into the free taste: three discussions with DalneVia's keys, nothing to set up. QuaveRio restarts.</summary>
    private void EnterTaste()
    {
        // Refused while the AIs are answering, since a restart would cut off the turn.
        if (_settings.Taste || _symposium.Busy)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                "Try QuaveRio free, with no AI accounts: 3 discussions with GPT, Gemini and Mistral, answered with DalneVia's keys.\n\n" +
                "Your messages go through QuaveRio's server to OpenAI, Google and Mistral to be answered. We don't keep them.\n\n" +
                "QuaveRio restarts in the free taste. Your own AIs come back when you leave it (Settings → Free taste).",
                "Try QuaveRio free",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information) != DialogResult.OK)
        {
            return;
        }

        // Saved before the restart, since the new process reads the taste setting from what's
        // saved.
        _settings.Taste = true;
        _settings.Save();
        Application.Restart();
    }

    /// <summary>Leaves the taste for your own AIs. QuaveRio restarts.</summary>
    private void LeaveTaste()
    {
        if (!_settings.Taste || _symposium.Busy)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                "QuaveRio restarts with your own AIs: Claude, ChatGPT and Gemini with your sign-ins or keys, and any others you add in Settings. Your taste discussions stay here to read.\n\n" +
                "Your next 5 discussions are free (the trial), then it's $4.99 once.",
                "Use my own AIs",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information) != DialogResult.OK)
        {
            return;
        }

        _settings.Taste = false;
        _settings.Save();
        Application.Restart();
    }

    /// <summary>Checks a bought key; when its standing has changed, applies it and says so.</summary>
    private async Task CheckKeyAsync()
    {
        var changed = await Licence.CheckKeyAsync(_settings);

        if (!changed)
        {
            return;
        }

        OnUi(() =>
        {
            ApplyLicence();
            // Refused gives the reason when the key is no longer accepted; null means it is fine
            // again.
            _symposium.Note(Licence.Refused(_settings) ?? "Your QuaveRio key is fine again: no more limit on discussions or hand-offs.");

            if (_page.Showing == "settings")
            {
                ShowSettings(false);
            }
        });
    }

    /// <summary>The chat area's line while the beta is ending or over. Null otherwise.</summary>
    private string? BetaLine()
    {
        switch (_beta?.State)
        {
            case BetaState.Ending when _beta.EndsUtc is { } ends:
                return $"{(_beta.DaysLeft == 1 ? "1 day" : $"{_beta.DaysLeft} days")} left in this QuaveRio beta (it ends {ends.ToLocalTime():d MMM}). " +
                       $"A newer build carries on: {(Content.Current.LatestPage is { Length: > 0 } page ? page : "https://quaverio.com/")}";

            case BetaState.Ended when _beta.EndsUtc is { } ends:
                return $"This QuaveRio beta ended on {ends.ToLocalTime():d MMM yyyy}: discussions stay readable, but nothing new is sent to the AIs. " +
                       $"Install the newer build: {(Content.Current.LatestPage is { Length: > 0 } latest ? latest : "https://quaverio.com/")}";

            default:
                return null;
        }
    }

    private void StartTour()
    {
        ClosePage();

        // ClosePage runs first even when a tour is already open, so a second start still clears
        // any open page.
        if (_tour is not null)
        {
            return;
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        // A stop whose element isn't found gets null, which Tour treats as pointing at nothing.
        Func<Task<Rectangle?>> In(WebBar bar, string selector) => async () =>
            await bar.Find(selector) is { } r ? bar.RectangleToScreen(r) : (Rectangle?)null;

        // A panel that is hidden or has no width would put a zero-size box in the
        // middle of the screen; Tour then points at nothing and says so.
        Func<Task<Rectangle?>> Whole(Control c) => () =>
            Task.FromResult(c.Visible && c.Width > 0 ? c.RectangleToScreen(c.ClientRectangle) : (Rectangle?)null);

        var stops = new List<TourStop>
        {
            // The rail comes first: the window reads left to right and top to
            // bottom, and everything you start from is in it.
            new("Everything you can do", "Every action is in this rail, grouped by what it's for. Hover one to see what it does; a greyed-out one says why it's off right now.", Whole(_rail)),
            new("Who's in the room", "Claude, Codex and Gemini. Click a name to bring it in or leave it out. Gemini's chip also picks its model.", In(_header, ".room .chip:not(.ref)")),
            new("The referee", "Choose one AI to referee. It leaves the debate and keeps a board beside it: what's on the table, where each AI stands, and what they agree and disagree on.", In(_header, ".room .ref")),
            new("Project and access", "The folder the AIs work in. Every discussion starts read-only: only you choose who may change files, and whether they ask you first.", In(_header, "[data-act=folder],[data-act=access]")),
            new("Invite people", "Like joining a call: people on your local network open an address in any browser, type their name and a code, and join this discussion from their own computers. They follow along and write messages the AIs answer; you keep the folder, editor and approvals.", In(_header, "[data-act=invite]")),
            new("The discussion", "Answers appear here, saved as you go. When an AI changes files, its note has Undo and See changes.", Whole(_split.Panel1)),
        };

        // A stop over the board's pane only when the board is shown.
        if (_symposium.Referee is not null && !_split.Panel2Collapsed)
        {
            // The board stop is added only while a referee exists and its pane is open, so the
            // count in the opening stop stays right.
            stops.Add(new("The board", "The referee's board. Click ↗ beside a line to see where it comes from in the discussion.", Whole(_split.Panel2)));
        }

        stops.AddRange(new[]
        {
            new TourStop("Your message", "Enter sends; Shift+Enter starts a new line. Click a name, or type @Claude or @all, to choose who answers. You can paste or drop pictures and files too.", Whole(_bottom)),
            new("Context", "A short note about this folder that every AI reads at the start of each discussion. When an AI suggests something for it, the suggestion waits here for you.", In(_rail, "[data-act=context]")),
            new("Settings", "What you rarely change: hand-offs, second opinions, Gemini's key, updates and where things are saved.", In(_rail, "[data-act=settings]")),
            new("Help any time", "? opens What QuaveRio does, where this tour lives. Hover anything for a tip, or keep a short help line under each part.", In(_header, "[data-act=help]")),
        });

        // An opening stop that covers nothing and counts the ones after it.
        stops.Insert(0, new TourStop(
            "A quick tour",
            $"{stops.Count} parts of the window, about a minute. Next (or →) moves on, Back (←) goes back, and Esc ends it.",
            null));

        _tour = new Tour(this, _p, stops);
        _tour.Finished += helpLines =>
        {
            _tour = null;
            _settings.TourSeen = true;
            _settings.Save();
            // Help lines chosen in the tour are added to the setting and never switch it off.
            _help |= helpLines;
            ShowHeader();
            ShowRail();
        };
        _tour.Start();
    }

    /// <summary>The "X is thinking…" line above the composer, with its timer and Stop, or the waiting line in its place.</summary>
    private void ShowLive(Agent? agent)
    {
        static string E(string text) => WebUtility.HtmlEncode(text);

        // A waiting line replaces the thinking line whichever agent is passed.
        if (_waiting is { } waiting)
        {
            _chat.SetLive("<div class=\"live wait\"><span class=\"t\">" + E(waiting) + "</span></div>");
            return;
        }

        if (agent is null)
        {
            _chat.SetLive("");
            return;
        }

        var mark = Brands.DataUri(agent.Name);
        var avatar = mark is not null ? "<img src=\"" + mark + "\" alt=\"\">" : "";
        var colour = Web.Hex(_p.For(agent.Name, MessageKind.Agent));
        var elapsed = (int)(DateTime.Now - _speakingSince).TotalSeconds;
        // Under a minute shows seconds alone; 125 seconds shows "2m 05s".
        var time = elapsed < 60 ? $"{elapsed}s" : $"{elapsed / 60}m {elapsed % 60:00}s";

        _chat.SetLive($"<div class=\"live\">{avatar}<span class=\"who\" style=\"color:{colour}\">{E(agent.Name)}</span>" +
                      $"<span class=\"t\">is thinking… {time}</span><button data-act=\"stop\" title=\"Stop the AIs answering now\">Stop</button></div>");
    }

    /// <summary>A new message, shown only where it belongs: in the room it was said in.</summary>
    private void Append(ChatMessage m, bool live = false)
    {
        // Only the main room is shared with people on the network; side rooms stay on this
        // computer.
        if (m.Room == "main")
        {
            _share?.Add(m);
        }

        // Messages for other rooms are kept but not drawn, except to follow a live turn into the
        // room the AIs are answering in.
        if (m.Room == _shown)
        {
            _chat.Append(m, IndexOf(m), live);
        }
        else if (live && m.Room == _symposium.AnsweringRoom && _symposium.Busy)
        {
            // A turn between the AIs has begun in another room while they are
            // answering there: switch to it.
            ShowRoom(m.Room);
        }
    }

    private int IndexOf(ChatMessage m)
    {
        var all = _symposium.Messages;

        // Searches from the end, since a new message is usually the last one; if it isn't found,
        // the last index is used.
        for (var i = all.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(all[i], m))
            {
                return i;
            }
        }

        return all.Count - 1;
    }

    private void ShowChanges()
    {
        var review = _symposium.LastReview;

        if (review is null || review.Files.Count == 0)
        {
            _symposium.Note("There are no changes to show: no editor turn has changed files in a git project in this discussion yet.");
            return;
        }

        using var form = new ChangesForm(review);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Opens an earlier discussion so it can be carried on, with the engine
    /// replaying it into each provider's own session history.
    /// </summary>
    private void Reopen()
    {
        if (_symposium.Busy)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Carry on a saved discussion",
            // The live folder, which Settings → Transcripts can move.
            InitialDirectory = Settings.TranscriptFolder,
            Filter = "QuaveRio discussions (*.md)|*.md"
        };

        // Busy is checked again after the dialog, since a turn may have started while it was open.
        if (dialog.ShowDialog(this) != DialogResult.OK || _symposium.Busy)
        {
            return;
        }

        Open(dialog.FileName, atStart: false);
    }

    /// <summary>
    /// Loads a saved discussion as the one being carried on: replayed into the
    /// providers, shown in the chat, and saved to the same file from then on.
    /// Shared by putting an earlier one back on screen (atStart false) and
    /// carrying on where we left off (atStart true), which is quiet when the
    /// file is missing or isn't a saved discussion.
    /// </summary>
    private bool Open(string file, bool atStart)
    {
        SavedDiscussion? discussion;

        try
        {
            // Parse returns null for a file that isn't a saved discussion; only read errors are
            // caught here, so others propagate.
            discussion = _symposium.Parse(File.ReadAllText(file));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // At start-up a missing or unreadable file is silent; only an explicit reopen tells
            // the user.
            if (!atStart)
            {
                MessageBox.Show(this, "That file couldn't be read: " + error.Message, "Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return false;
        }

        if (discussion is null)
        {
            if (!atStart)
            {
                MessageBox.Show(this, "That file isn't a saved QuaveRio discussion.", "Open", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return false;
        }

        _symposium.Restore(discussion);
        // From here on the reopened file is the one saved to, so later messages go into the same
        // transcript.
        _transcriptFile = file;
        _symposium.Discussion = file;

        // The discussion's side rooms, from the file kept beside it.
        _symposium.RestoreRooms(RoomStore.Load(RoomsFile(file)));
        _shown = "main";
        _toEach = false;
        LoadAnalyses();
        _symposium.Board = _boards.Find(file);
        _symposium.StepTicks = _stepTicks.Find(file);
        _board.SetReview(null);
        ShowReferee();
        Remember(file);
        ShowTitle();
        ShowFolder();
        // The shared view is cleared and refilled with the main room only, matching what Append
        // shares.
        _share?.Clear();

        foreach (var m in _symposium.MessagesIn("main"))
        {
            _share?.Add(m);
        }

        ShowRoom("main");

        var missing = discussion.Folder is { } gone && !Directory.Exists(gone)
            ? $" Its folder ({gone}) no longer exists, so the AIs read {_symposium.Folder}."
            : "";

        _symposium.Note(
            (atStart
                ? $"Carrying on from last time: {Path.GetFileNameWithoutExtension(file)} ({discussion.Messages.Count} messages). " +
                  "New Discussion starts a fresh one; untick Carry on last to start fresh every time. "
                : $"Reopened {Path.GetFileName(file)} ({discussion.Messages.Count} messages). Carrying on here, and saving to the same file. ") +
            "Write mode is off." + missing + ContextNote());

        ShowAccess();
        ShowContextButton();
        ShowLeftOut();
        // The licence is re-applied for the opened transcript, since its status is worked out from
        // that file.
        ApplyLicence();
        // Not awaited: sign-in checks finish in the background and update the rail through OnUi.
        CheckSignInsAsync();
        return true;
    }

    /// <summary>
    /// Asks the CLIs whether anyone in the room is signed out, and marks them so
    /// it shows up front; then, once, passes on Claude's managed-account warning.
    /// </summary>
    private async Task CheckSignInsAsync()
    {
        foreach (var agent in _symposium.Agents.Where(a => a.Enabled && a.Connector.Problem is null).ToList())
        {
            // Only an explicit false marks someone signed out; null, meaning the CLI can't tell,
            // leaves them as they were.
            if (await agent.Connector.SignedInAsync(CancellationToken.None) is false)
            {
                OnUi(() =>
                {
                    agent.SignedOut = true;
                    ShowRail();
                    ShowHeader();
                });
            }
        }

        // The managed-account warning is marked as told only when there was one, so a later check
        // can still pass it on.
        if (!_toldManaged)
        {
            // Said once.
            var claude = _symposium.Agents.FirstOrDefault(a =>
                a.Enabled && a.Connector.Problem is null && a.Connector is ClaudeCodeConnector)?.Connector as IAuthenticatedConnector;

            var managed = claude?.Authentication.ClaudeManagedWarning();

            if (managed is not null)
            {
                _toldManaged = true;
                OnUi(() => _symposium.Note(managed));
            }
        }
    }

    /// <summary>
    /// Runs one provider's own console sign-in in a window of its own, and waits
    /// for it so the message can be sent again. The CLI's environment is set up
    /// for its stored login. False when there is no console sign-in to run, or
    /// it was declined.
    /// </summary>
    private async Task<bool> SignInAgainAsync(Agent agent, CancellationToken cancel)
    {
        // Returns false with nothing shown when the connector has no console sign-in, works over an
        // API key, which has none, or the window is gone.
        if (agent.Connector.SignInCommand is not (var exe, var arguments) || IsDisposed
            || agent.Connector is IAuthenticatedConnector { Authentication.UseApiKey: true })
        {
            return false;
        }

        // Invoke puts the question on the UI thread, since this may be called from a background
        // turn.
        var go = Invoke(() => MessageBox.Show(
            this,
            agent.Name + " needs you to sign in again.\n\n" +
            "QuaveRio opens " + agent.Name + "'s sign-in in a window of its own. Finish signing in in your browser, " +
            "then close that window if it doesn't close by itself. Your message is then sent again.",
            "Sign in to " + agent.Name,
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information)) == DialogResult.OK;

        if (!go)
        {
            return false;
        }

        var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
        // Arguments are split on spaces and added one by one; an argument containing a space would
        // be split too.
        var parts = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (agent.Connector is IAuthenticatedConnector authenticated)
        {
            // An API key has no console sign-in.
            if (authenticated.Authentication.UseApiKey)
            {
                return false;
            }

            authenticated.Authentication.ConfigureEnvironment(startInfo);
        }

        foreach (var part in parts)
        {
            startInfo.ArgumentList.Add(part);
        }

        using var signIn = Process.Start(startInfo);

        if (signIn is null)
        {
            return false;
        }

        await signIn.WaitForExitAsync(cancel);

        // Where the CLI can't say whether the login happened, the window
        // finishing cleanly is all there is to go on.
        var signedIn = await agent.Connector.SignedInAsync(cancel) ?? (signIn.ExitCode == 0);
        if (signedIn) OnUi(() => { agent.SignedOut = false; ShowHeader(); });
        return signedIn;
    }

    /// <summary>
    /// Clears the discussion and starts a fresh transcript. The folder the AIs work in and the write-mode
    /// setting are deliberately kept: changing either mid-conversation would surprise the AIs about where they are allowed to work.
    /// </summary>
    private void NewDiscussion()
    {
        if (_symposium.Busy)
        {
            return;
        }

        // A clean conversation replays nothing.
        _symposium.Restore(new SavedDiscussion(null, Array.Empty<ChatMessage>()));

        // A new file path is taken so the previous transcript is never written over.
        _transcriptFile = NewTranscriptPath();
        _symposium.Discussion = _transcriptFile;
        _shown = "main";
        _toEach = false;
        _chat.SetRooms(false);
        _board.SetReview(null);
        // Step ticks start fresh here, where Open instead finds the saved ones for the file.
        _symposium.StepTicks = new StepState();
        ShowReferee();
        ShowTitle();
        _chat.Clear();
        _share?.Clear();
        ShowAccess();
        ShowContextButton();
        ShowLeftOut();
        ApplyLicence();

        // Focus goes back to the message box so typing can start at once.
        ActiveControl = _input;
    }
}
