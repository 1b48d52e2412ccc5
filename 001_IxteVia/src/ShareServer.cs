using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
 
// Shares a discussion over the home network. The server keeps everything said so far, so a
// late arrival gets the whole transcript.
namespace IxteVia;
 
internal sealed class ShareServer : IAsyncDisposable
{
    // ----- Start, stop -----------------------------------------------------------------
 
    private const string Cookie = "symposium_guest";
 
    // The longest message a guest may send.
    private const int MaxMessage = 20000;
 
    private readonly object _lock = new();
    private readonly List<string> _shown = new();           // rendered bubbles, for a late arrival
    private readonly HashSet<string> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Channel<string> Out, string Who)> _pages = new(); // one per open tab
    private readonly WebApplication _app;
    private readonly string _attachments;
    private readonly string _fallback;          // the name for a key stored without one
    private readonly string _host;
    private readonly string _person;
    private readonly IReadOnlyList<string> _agents;
    private readonly Settings _settings;
    private string _status = "", _title = "";
    private string? _board;
    /// <summary>
    /// _wrong, _wrongTotal and _lockedUntil are changed under the lock, with the code compared.
    /// </summary>
    private int _wrong;                         // tries at the current code
    private int _wrongTotal;                    // try at every code, since it was last new
    private DateTime _lockedUntil;
    private int _waitingUploads;           // offered to the sender but not settled yet
    private const int MaxWaitingUploads = 3;
    public event Func<string, string, bool>? Sent;      // name and text: did it start a send
    public event Action<string, string, byte[]>? Uploaded; // guest, file name, bytes: offered, not stored
    public void UploadSettled() => Interlocked.Decrement(ref _waitingUploads);
    public event Action<string, string>? Joined;    // name, address
    public event Action<string>? CodeChanged;        // address of the device run out of tries
    public event Action? WatchingChanged;            // who is on a tab now changed
 
    // The six digits a guest types to join. After twenty wrong tries the code is replaced.
    public string Code { get; private set; } = GuestPage.NewCode();
 
    // Who is on the page right now. Each name once.
    public IReadOnlyList<string> Here
    {
        // A guest with two tabs open is counted once.
        get { lock (_lock) return _pages.Select(p => p.Who).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
    }
    public int Port { get; }
    public string Address => $"http://{_host}:{Port}";
 
    private ShareServer(WebApplication app, int port, string host, string person,
        string fallback, IReadOnlyList<string> agents, string attachments, Settings settings)
    {
        _app = app; _person = person; Port = port; _host = host; _fallback = fallback;
        _agents = agents; _attachments = attachments; _settings = settings;
    }
    public static async Task<ShareServer> StartAsync(int port, string person,
        string fallback, IReadOnlyList<string> agents, string attachments, Settings settings)
    {
        var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory   // not System32, for a tray-started process
        });
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(port);
            k.AddServerHeader = false;
            // Upload raises this for its own request; every other request keeps the 256 KB cap.
            k.Limits.MaxRequestBodySize = 256 * 1024;   // a sentence is never this big
        });
 
        var app = b.Build();
        var server = new ShareServer(app, port, GuestPage.HomeAddress() ?? "this-pc", person, fallback,
            agents, attachments, settings);
        server.Map();
        await app.StartAsync();
        return server;
    }
 
    public async ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            // Completing every channel ends each open /events stream, so StopAsync doesn't have to
            // wait on them.
            foreach (var p in _pages) p.Out.Writer.TryComplete();
            _pages.Clear();
        }
        // After two seconds the server stops even if requests are still running.
        using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await _app.StopAsync(soon.Token);
        await _app.DisposeAsync();
    }
 
    // ----- The conversation ------------------------------------------------------------
 
    // Every message of the conversation comes this way, kept for a late arrival.
    public void Add(ChatMessage m)
    {
        string html = GuestPage.Html(m);
        lock (_lock)
        {
            _shown.Add(html);
            foreach (Match k in Symposium.PictureLink.Matches(m.Text))
                _pictures.Add(k.Groups[1].Value);
        }
        Broadcast(new { type = "add", html });
    }
 
    public void Clear()
    {
        lock (_lock) { _shown.Clear(); _pictures.Clear(); }
        // Status, board and title are kept across a reset; only the bubbles and the pictures they
        // allowed go.
        Broadcast(new { type = "reset", shown = Array.Empty<string>(), status = _status, board = _board, people = People(), title = _title });
    }
 
    // The question above the conversation. Empty removes it.
    public void Title(string text)
    {
        // Read and set outside the lock, so this is not guarded against two threads.
        if (text == _title) return;                      // every keystroke fires the event
        _title = text;
        Broadcast(new { type = "title", text });
    }
 
    // Everyone who has joined, `here` true while they are at the page.
    public IReadOnlyList<(string Name, bool Here)> Guests()
    {
        var here = Here;
        lock (_lock) return JoinedGuests(_settings, _fallback, here);
    }
 
    // Pure, for the test: who has got in and who is here now.
    public static IReadOnlyList<(string Name, bool Here)> JoinedGuests(Settings settings,
        string fallback, IReadOnlyList<string> here) =>
        settings.ShareKeys.Select(k => settings.ShareNames.TryGetValue(k, out var n) ? n : fallback)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(n => (n, here.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList();
 
    // The same name can have joined from more than one device, so every key that belongs
    // to this name has to go.
    public static void Forget(Settings settings, string fallback, string name)
    {
        // A copy, because keys are removed while going through them.
        foreach (var k in settings.ShareKeys.ToList())
        {
            string n = settings.ShareNames.TryGetValue(k, out var s) ? s : fallback;
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase))
            { settings.ShareKeys.Remove(k); settings.ShareNames.Remove(k); }
        }
        settings.Save();
    }
    public void Remove(string name)
    {
        // A new code first, so a forgotten guest can't come back in with the code they already
        // know.
        Code = GuestPage.NewCode();
        lock (_lock)
        {
            Forget(_settings, _fallback, name);
            // Completing the writer ends that tab's /events loop; the tab drops out straight away
            // instead of on its next request.
            foreach (var p in _pages.Where(p => p.Who.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList())
            { p.Out.Writer.TryComplete(); _pages.Remove(p); }
        }
        // Outside the lock, so the handlers it fires can't hold it up.
        PeopleChanged();
    }
 
    public void Board(string html)
    {
        if (html == _board) return;
        _board = html;
        Broadcast(new { type = "board", html });
    }
 
    private string[] People() => Here.Prepend(_person + " (host)").ToArray();

    // Tell everyone who is on the page now. Called after the lock is released.
    private void PeopleChanged()
    {
        Broadcast(new { type = "people", who = People() });
        WatchingChanged?.Invoke();
    }
    public void Status(string text)
    {
        if (text == _status) return;
        _status = text;
        Broadcast(new { type = "status", text });
    }
 
    // All of them at once: a lost phone should not come back.
    public void ForgetDevices()
    {
        Code = GuestPage.NewCode();
        lock (_lock)
        {
            _settings.ShareKeys.Clear();
            _settings.ShareNames.Clear();
            _settings.Save();
            foreach (var p in _pages) p.Out.Writer.TryComplete();
            _pages.Clear();
        }
        PeopleChanged();   // nobody may be at the page until they sign in again
    }

    // Every open tab is a subscriber. A tab that stopped reading drops rather than holding
    // the others up.
    private void Broadcast(object message)
    {
        string json = JsonSerializer.Serialize(message);
        lock (_lock)
            foreach (var p in _pages) p.Out.Writer.TryWrite(json);
    }
 
    // ----- The web side ----------------------------------------------------------------
 
    private void Map()
    {
        // Caches that face the network are the easiest thing a browser will do unasked, and
        // nothing here should outlive the conversation it belongs to. NoSniff and Referrer stop
        // a rendered attachment answering back to the address it came from.
        _app.Use(async (ctx, next) =>
        {
            // Checked ahead of everything else, so a device outside the home network gets 403
            // before any page, cookie or code check.
            if (!GuestPage.HomeNetwork(ctx.Connection.RemoteIpAddress)) { ctx.Response.StatusCode = 403; return; }
            ctx.Response.Headers["Cache-Control"] = "no-store";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            await next();
        });
 
        _app.MapGet("/", (HttpContext ctx) =>
        {
            var who = NameOf(ctx);
            return who == null ? Page(GuestPage.JoinBody(_person, "", ""), "")
                               : Page(GuestPage.DiscussionBody(_person, _agents, who), GuestPage.Script);
        });
        _app.MapPost("/join", async (HttpContext ctx) =>
        {
            // Checked before the form is read, so a locked device gets no answer about its code at
            // all.
            if (DateTime.Now < _lockedUntil)
                return Page(GuestPage.JoinBody(_person, "Too many wrong codes. Wait a minute, then try again.", ""), "");
 
            var form = await ctx.Request.ReadFormAsync();
            var name = Regex.Replace(form["name"].ToString() ?? "", @"\s+", " ").Trim();
            if (!GuestPage.GuestName.IsMatch(name))
                return Page(GuestPage.JoinBody(_person, "Type your name: letters and numbers, up to 30.", name), "");
            if (name.Equals(_person, StringComparison.OrdinalIgnoreCase)
                || name.Equals("all", StringComparison.OrdinalIgnoreCase)
                || _agents.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return Page(GuestPage.JoinBody(_person, name + " is already in the discussion. Type your own name.", ""), "");

            var code = (form["code"].ToString() ?? "").Replace(" ", "");
            bool locked, wrong, renewed = false;
            // The lock is checked again, the code compared and the tries counted under one lock,
            // so tries sent at once can't all pass the check while their forms are read.
            lock (_lock)
            {
                locked = DateTime.Now < _lockedUntil;
                // Only a six-character code is compared, so FixedTimeEquals sees equal lengths, as a
                // six-digit Code always is; the time spent doesn't tell how many digits were right.
                wrong = !locked && (code.Length != 6 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(Code)));
                if (wrong)
                {
                    // Every fifth wrong try locks the form for a minute and starts the count again.
                    // _wrongTotal keeps counting across lockouts, so by its limit of twenty the code
                    // has seen four lockouts, then it is replaced.
                    if (++_wrong >= 5) { _wrong = 0; _lockedUntil = DateTime.Now.AddMinutes(1); }
                    if (++_wrongTotal >= 20)
                    {
                        _wrongTotal = 0;
                        Code = GuestPage.NewCode();
                        renewed = true;
                    }
                }
                // Only the per-code count resets on success; the total keeps running, so a right guess
                // now and then doesn't buy more tries at the same code.
                else if (!locked) _wrong = 0;
            }
            if (locked)
                return Page(GuestPage.JoinBody(_person, "Too many wrong codes. Wait a minute, then try again.", ""), "");
            if (renewed) CodeChanged?.Invoke(ctx.Connection.RemoteIpAddress?.ToString() ?? "");
            if (wrong)
                return Page(GuestPage.JoinBody(_person,
                    "That code isn't right. It's the six digits on " + _person + "'s screen.", name), "");

            // The cookie holds the raw token and settings keep only its hash, so the stored keys
            // alone can't be turned into a working cookie. NameOf wants exactly 64 characters,
            // which is what 32 bytes give in hex.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (_lock)
            {
                _settings.ShareKeys.Add(GuestPage.Hash(token));
                _settings.ShareNames[GuestPage.Hash(token)] = name;
                _settings.Save();
            }
            ctx.Response.Cookies.Append(Cookie, token, new CookieOptions
            {
                HttpOnly = true, SameSite = SameSiteMode.Lax,
                MaxAge = TimeSpan.FromDays(365), Path = "/"
            });
            Joined?.Invoke(name, ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "");
            return Results.Redirect("/");
        });
 
        // One of these per open tab.
        _app.MapGet("/events", async ctx =>
        {
            var who = NameOf(ctx);
            if (who == null) { ctx.Response.StatusCode = 401; return; }
 
            ctx.Response.ContentType = "text/event-stream";
            // Each tab holds at most 500 messages. A tab that stopped reading loses its oldest
            // ones instead of making Broadcast wait, because TryWrite on a full DropOldest channel
            // never blocks.
            var page = Channel.CreateBounded<string>(
                new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });
            var entry = (page, who);
            // Added before the backlog is taken, so a message broadcast in between lands in the
            // channel and is not lost. It may arrive both in the backlog and as an add after it.
            lock (_lock) _pages.Add(entry);
 
            string backlog;
            lock (_lock)
                backlog = JsonSerializer.Serialize(new { type = "reset", shown = _shown.ToArray(), status = _status, board = _board, people = People(), title = _title });
            // Counted before the backlog is written.
            PeopleChanged();
            var stop = ctx.RequestAborted;
            try
            {
                // Behind something that watches for inactivity, nothing reaching a tab means
                // a request being held open.
                await Write(ctx, backlog, stop);
                while (!stop.IsCancellationRequested)
                {
                    // A new linked source on every turn: CancelAfter on a token that has already
                    // fired can't be started again.
                    using var beat = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    beat.CancelAfter(TimeSpan.FromSeconds(20));
                    try
                    {
                        // False only when the writer was completed: the guest was removed or every
                        // device forgotten, so the stream ends.
                        if (!await page.Reader.WaitToReadAsync(beat.Token)) break;
                        while (page.Reader.TryRead(out var m))
                            await Write(ctx, m, stop);
                    }
                    // Timeout, not the browser leaving.
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested)
                    {
                        await ctx.Response.WriteAsync(": still here\n\n", stop);
                        await ctx.Response.Body.FlushAsync(stop);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { lock (_lock) _pages.Remove(entry); PeopleChanged(); }
        });
        _app.MapPost("/send", async (HttpContext ctx) =>
        {
            var who = NameOf(ctx);
            // A custom header: on this surface a bare POST is enough to carry a cross-site form.
            if (who == null || ctx.Request.Headers["X-Symposium"] != "1") return Results.StatusCode(403);
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            string text = body.TryGetProperty("text", out var t) ? (t.GetString() ?? "").Trim() : "";
            if (text.Length == 0) return Results.BadRequest();
            if (text.Length > MaxMessage)
                return Results.Json(new { ok = false, why = $"That's too long (over {MaxMessage:N0} characters)." });
            // A guest can't link to the host's attachments: the bracket is escaped so it
            // doesn't become a link.
            text = text.Replace("](attachments/", "]\\(attachments/", StringComparison.OrdinalIgnoreCase);
            // With no handler the send counts as not started, and the guest is told the discussion
            // is busy.
            bool started = Sent?.Invoke(who, text) ?? false;
            return Results.Json(new { ok = true, busy = !started });
        });
         _app.MapPost("/upload", async (HttpContext ctx) =>
        {
            var who = NameOf(ctx);
            if (who == null || ctx.Request.Headers["X-Symposium"] != "1") return Results.StatusCode(403);
 
            string name = Uri.UnescapeDataString(ctx.Request.Headers["X-File-Name"].ToString()).Trim();
            // Backslashes become slashes first, so a Windows path is cut down to its last part as
            // well.
            name = Path.GetFileName(name.Replace('\\', '/').Split('/').Last());
            if (name.Length == 0 || name.Length > 120 || Attachments.Of(name) == Attachments.Kind.Skipped)
                return Results.Json(new { ok = false, why = "That kind of file can't be shared: pictures, PDFs, text and code files, and Word and Excel files can." });
 
            // Only an upload that states its size can be turned away here; a chunked one is caught
            // while reading.
            if (ctx.Request.ContentLength is > Attachments.Limit)
                return Results.Json(new { ok = false, why = $"That file is too big (over {Attachments.Limit >> 20} MB)." });
            var spare = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            // Raises Kestrel's 256 KB limit for this request only. It can't change once the body
            // has started to be read, hence the check.
            if (spare is { IsReadOnly: false }) spare.MaxRequestBodySize = Attachments.Limit;
            // Read under the server's own limit, so a chunked upload is stopped at the door.
            // At most three offers wait for the host at once.
            if (Interlocked.Increment(ref _waitingUploads) > MaxWaitingUploads)
            { Interlocked.Decrement(ref _waitingUploads); return Results.Json(new { ok = false, why = _person + " hasn't looked at the files already sent yet. Try again in a moment." }); }
            bool offered = false;
            try
            {
            using var bytes = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(bytes, ctx.RequestAborted);
            // Checked again after reading, because ContentLength can be missing.
            if (bytes.Length == 0 || bytes.Length > Attachments.Limit)
                return Results.Json(new { ok = false, why = bytes.Length == 0 ? "That file is empty." : $"That file is too big (over {Attachments.Limit >> 20} MB)." });
            var data = bytes.ToArray();
            if (!Attachments.LooksLike(name, data))
                return Results.Json(new { ok = false, why = "That file isn't what its name says it is, so it can't be shared." });
            if (Uploaded == null)
                return Results.Json(new { ok = false, why = "Files can't be shared right now." });
            // Offered, not stored.
            Uploaded.Invoke(who, name, data);
            // After this the slot belongs to the host until UploadSettled is called.
            offered = true;
            return Results.Json(new { ok = true });
            }
            catch (Microsoft.AspNetCore.Http.BadHttpRequestException)   // the Kestrel limit speaking
            { return Results.Json(new { ok = false, why = $"That file is too big (over {Attachments.Limit >> 20} MB)." }); }
            finally { if (!offered) Interlocked.Decrement(ref _waitingUploads); }
        });
 
        _app.MapGet("/pictures/{name}", (HttpContext ctx, string name) =>
        {
            // Only to a guest who joined, and only pictures the conversation has shown.
            if (!HasKey(ctx) || !GuestPage.SafeName.IsMatch(name) || Attachments.Of(name) != Attachments.Kind.Picture)
                return Results.NotFound();
            // A picture name has to come from a message that was shown, so a guest can't fetch
            // other files from the attachments folder by guessing names.
            lock (_lock) if (!_pictures.Contains(name)) return Results.NotFound();
            string path = Path.Combine(_attachments, name);
            return File.Exists(path)
                ? Results.File(path, GuestPage.PictureType(name))
                : Results.NotFound();
        });
    }

    private static async Task Write(HttpContext ctx, string json, CancellationToken stop)
    {
        await ctx.Response.WriteAsync("data: " + json + "\n\n", stop);
        await ctx.Response.Body.FlushAsync(stop);
    }
 
    // ----- Who is asking ---------------------------------------------------------------
 
    private bool HasKey(HttpContext ctx) => NameOf(ctx) != null;
 
    // The name this device joined as. Looked up under the lock: the host's thread changes
    // ShareKeys too, and Dictionary isn't safe to read while that happens.
    private string? NameOf(HttpContext ctx)
    {
        // A missing, empty or wrongly sized cookie is turned away before any hashing or locking.
        if (!ctx.Request.Cookies.TryGetValue(Cookie, out var t) || t == null || t.Length != 64) return null;
        var key = GuestPage.Hash(t);
        lock (_lock)
            return !_settings.ShareKeys.Contains(key) ? null
                 : _settings.ShareNames.TryGetValue(key, out var n) ? n : _fallback;
    }
 
    // ----- Responses -------------------------------------------------------------------
 
    // Every guest page carries its own content security policy.
    private IResult Page(string body, string script)
    {
        var (html, policy) = GuestPage.Document(body, script);
        return new PageResult(html, policy);
    }
    private sealed class PageResult(string html, string policy) : IResult
    {
        public Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Response.Headers["Content-Security-Policy"] = policy;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            return ctx.Response.WriteAsync(html);
        }
    }
}
