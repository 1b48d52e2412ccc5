namespace IxteVia;
/// <summary>
/// Connects the main room on the guests' page to the Symposium it is joined
/// to, in both directions: their questions are asked to the AIs in turn,
/// and what the AIs say in the main room is shown to them (past messages
/// are sent again, and anything new shows up as it is added).
/// </summary>
public sealed class GuestLink : IDisposable
{
    readonly Symposium _symposium;
    readonly GuestHost _host;
    readonly Action<Action> _onUi;
    readonly Queue<(string Name, string Text)> _queue = new();
    bool _running;

    public GuestLink(Symposium symposium, GuestHost host, Action<Action> onUi)
    {
        _symposium = symposium;
        _host = host;
        _onUi = onUi;
        symposium.MessageAdded += OnMessage;
        symposium.Speaking += OnSpeaking;
        host.Sent += OnSent;
        host.Joined += OnJoined;
        host.CodeChanged += OnCodeChanged;
        host.WatchingChanged += OnWatching;
        Reset();
    }

    /// <summary>The guest questions waiting to be asked.</summary>
    public int Waiting { get { lock (_queue) return _queue.Count; } }

    /// <summary>Starts again: the room with the messages it already has.</summary>
    public void Reset(string? title = null)
    {
        _host.Clear();
        // ToList takes a copy first, so messages added while the page is being filled do not
        // disturb the loop.
        foreach (var m in _symposium.Messages.Where(m => m.Room == "main").ToList())
            _host.Add(m);
        if (title != null) _host.Title(title);
        _host.Status(_symposium.Busy ? "The AIs are answering…" : "");
    }

    /// <summary>
    /// Asks the waiting questions in turn while the Symposium is not busy.
    /// It runs again once an answer ends, and again for questions that came
    /// while waiting.
    /// </summary>
    public async Task RunQueueAsync()
    {
        // _running keeps a second caller from asking questions alongside the loop that is already
        // running; it is read and set without the lock, so the loop is meant to start only through
        // _onUi.
        if (_running) return;
        _running = true;
        try
        {
            // Busy is checked before every question, so a question never starts while the AIs are
            // still answering; whatever is left waits for the next round to end.
            while (!_symposium.Busy)
            {
                (string Name, string Text) next;
                // The lock is held only while taking the question, never across SendAsync, so
                // guests can keep adding questions while one is asked.
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    next = _queue.Dequeue();
                }
                await _symposium.SendAsync(next.Text, next.Name);
            }
        }
        finally { _running = false; }
    }

    // ---------------------------------------------------------------- → guests

    void OnMessage(ChatMessage m)
    {
        if (m.Room == "main") _host.Add(m);
    }

    void OnSpeaking(Agent? agent)
    {
        _host.Status(agent == null ? "" : agent.Name + " is thinking…");
        // A null agent means the round has ended, so the waiting questions get their turn on the
        // UI thread.
        if (agent == null) _onUi(() => { AfterRoundAsync(); });
    }

    /// <summary>Asks the next question once the Symposium is no longer busy.</summary>
    async Task AfterRoundAsync()
    {
        // Waits at most 20 × 250 ms, about 5 seconds, for Busy to clear; if it is still busy then,
        // RunQueueAsync asks nothing and the next end of a round tries again.
        for (int i = 0; i < 20 && _symposium.Busy; i++) await Task.Delay(250);
        await RunQueueAsync();
    }

    // ------------------------------------------------------------------ ← guests

    /// <summary>A guest joined from another device: say so in the Symposium.</summary>
    void OnJoined(string name, string from)
    {
        _onUi(() => _symposium.Note(name + " joined from another device (" + from + ")."));
    }

    /// <summary>
    /// The page has changed its code after too many wrong ones: say so in
    /// the Symposium.
    /// </summary>
    void OnCodeChanged(string from)
    {
        _onUi(() => _symposium.Note(
            "Too many wrong codes were typed on the guests' page (from " + from +
            "), so its code changed. Invite shows the new one."));
    }

    /// <summary>Passes on to the Symposium who is on the page now.</summary>
    void OnWatching() => _onUi(() => _symposium.Present = _host.Here);

    /// <summary>
    /// Returns true if the question will be asked at once, false if it joined
    /// the waiting questions.
    /// </summary>
    bool OnSent(string name, string text)
    {
        bool now;
        lock (_queue)
        {
            // Worked out before the enqueue, so the answer only says "at once" when nothing else
            // is ahead of this question or already being asked.
            now = !_symposium.Busy && !_running && _queue.Count == 0;
            _queue.Enqueue((name, text));
        }
        _onUi(() => RunQueueAsync());
        return now;
    }

    // ---------------------------------------------------------------------------

    public void Dispose()
    {
        _symposium.MessageAdded -= OnMessage;
        _symposium.Speaking -= OnSpeaking;
        _host.Sent -= OnSent;
        _host.Joined -= OnJoined;
        _host.CodeChanged -= OnCodeChanged;
        _host.WatchingChanged -= OnWatching;
        // Clears who is present, since after this the page's watchers are no longer reported.
        _onUi(() => _symposium.Present = Array.Empty<string>());
    }
}
