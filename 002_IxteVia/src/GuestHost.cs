using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace IxteVia;

/// <summary>A small web server a person on the same network can join the discussion through and
/// take part as themselves.</summary>
public sealed class GuestHost : IAsyncDisposable
{
    private const string Cookie = "symposium_guest";
    /// <summary>The longest message a guest can send, so one person cannot fill the transcript.</summary>
    private const int MaxMessage = 20_000;
    private const int MaxHead = 16_384;
    private const int MaxBody = 256 * 1024;
    private const long MaxUpload = Attachments.MaxGuestBytes;

    private readonly TcpListener _listener;
    private readonly Task _accepting;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly List<string> _shown = []; // rendered, for a page that connects later
    /// <summary>Connections at a time: browsers hold event streams open, so a burst of joins
    /// could otherwise fill memory.</summary>
    private const int MaxConnections = 64;
    private const int MaxWaitingUploads = 3;
    private int _connections;
    private int _waitingUploads;
    private int _wrong;
    private int _wrongTotal;
    private DateTime _lockedUntil;
    /// <summary>Pictures sent so far, by bare file name: what a guest lists is never a path
    /// and anywhere else under the attachments folder is not served.</summary>
    private readonly HashSet<string> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _attachments;
    private string _status = "";
    private string? _board;       // what the saved discussions show for this discussion
    private string _title = "";   // the discussion's name, for the bar over the transcript
    private readonly string _fallback;
    private readonly string _host;
    private readonly string _person;
    private readonly IReadOnlyList<string> _agents;
    private readonly GuestKeys _keys;

    public int Port { get; }
    public string Address => $"http://{_host}:{Port}";
    public string Code { get; private set; } = GuestPage.NewCode();
    /// <summary>The names of the people whose page is connected, each once.</summary>
    public IReadOnlyList<string> Here
    {
        get
        {
            lock (_lock)
            {
                // A name joined from two browsers is listed once, compared without case.
                return _pages.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }

    /// <summary>A guest's name and message; the answer is false when the message waits its turn.</summary>
    public event Func<string, string, bool>? Sent;
    /// <summary>A guest sent a file instead of words. The caller validates and announces it; its
    /// bytes are already in memory, that was checked before this was raised.</summary>
    public event Action<string, string, byte[]>? Uploaded;
    /// <summary>Someone just joined with this name, from this address.</summary>
    public event Action<string, string>? Joined;
    /// <summary>The join code changed on its own (too many wrong tries): the caller needs to
    /// show the new one.</summary>
    public event Action<string>? CodeChanged;
    public event Action? WatchingChanged;

    private readonly List<(Channel<string> Page, string Name)> _pages = [];

    private GuestHost(TcpListener listener, string host, string person, string fallback,
        IReadOnlyList<string> agents, string attachments, GuestKeys keys)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _host = host;
        _person = person;
        _fallback = fallback;
        _agents = agents;
        _attachments = attachments;
        _keys = keys;
        _accepting = AcceptAsync();
    }

    /// <summary>The host is the Wi-Fi address when there is one; a computer with no network at
    /// all still shows somewhere to point the browser.</summary>
    public static GuestHost Start(int port, string person, string fallback,
        IReadOnlyList<string> agents, string attachments, GuestKeys keys, string? host = null)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        return new GuestHost(listener, host ?? GuestPage.HomeAddress() ?? "this-device",
            person, fallback, agents, attachments, keys);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the accept loop and the event streams see the stop before the listener
        // closes under them.
        _stop.Cancel();
        _listener.Stop();
        lock (_lock)
        {
            foreach (var page in _pages) page.Page.Writer.TryComplete();
        }
        // Whatever ended the accept loop is ignored here.
        try { await _accepting; } catch { }
    }

    /// <summary>A message from anyone, delivered to the page of every guest as well.</summary>
    public void Add(ChatMessage m)
    {
        var html = GuestPage.Html(m);
        lock (_lock)
        {
            _shown.Add(html);
            foreach (Match match in Symposium.PictureLink.Matches(m.Text)) _pictures.Add(match.Groups[1].Value);
        }
        Broadcast(new() { ["type"] = "add", ["html"] = html });
    }

    public void Clear()
    {
        lock (_lock)
        {
            _shown.Clear();
            _pictures.Clear();
        }
        Broadcast(Reset([]));
    }

    public void Status(string text)
    {
        // An unchanged value is not sent again to every page.
        if (text == _status) return;
        _status = text;
        Broadcast(new() { ["type"] = "status", ["text"] = text });
    }

    /// <summary>The saved discussions table, as the chairperson's own page shows it.</summary>
    public void Board(string? html)
    {
        if (html == _board) return;
        _board = html;
        Broadcast(new() { ["type"] = "board", ["html"] = html });
    }

    /// <summary>The discussion's name for the bar over the transcript, or nothing when there
    /// is no file.</summary>
    public void Title(string text)
    {
        if (text == _title) return;
        _title = text;
        Broadcast(new() { ["type"] = "title", ["text"] = text });
    }

    /// <summary>A file handed over by <see cref="Uploaded"/> has been dealt with, so another
    /// may come in.</summary>
    public void UploadSettled() => Interlocked.Decrement(ref _waitingUploads);

    /// <summary>People in the discussion for the Devices window: each name once, with a mark
    /// for whether their page is connected. Compared without case, like the discussion itself.</summary>
    public IReadOnlyList<(string Name, bool Here)> Guests()
    {
        var present = Here;
        lock (_lock) return _keys.JoinedGuests(_fallback, present);
    }

    /// <summary>Forgets one person by name: their key, and a page they still hold. They join
    /// again the normal way.</summary>
    public void Remove(string name)
    {
        // A fresh code means the removed person cannot simply rejoin with the code they already
        // saw.
        Code = GuestPage.NewCode();
        lock (_lock)
        {
            // A key with no name counts under _fallback, the same rule NameOf uses.
            _keys.Forget(_fallback, name);
            foreach (var page in _pages.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                page.Page.Writer.TryComplete();
                _pages.Remove(page);
            }
        }
        PeopleChanged();
    }

    /// <summary>Everyone forgets, the chairperson included, and the join code changes.</summary>
    public void ForgetDevices()
    {
        // The chairperson's own keys are cleared too, so every browser has to join again with the
        // new code.
        Code = GuestPage.NewCode();
        lock (_lock)
        {
            _keys.Keys.Clear();
            _keys.Names.Clear();
            _keys.Save();
            foreach (var page in _pages) page.Page.Writer.TryComplete();
            _pages.Clear();
        }
        PeopleChanged();
    }

    private void PeopleChanged()
    {
        Broadcast(new() { ["type"] = "people", ["names"] = People() });
        WatchingChanged?.Invoke();
    }

    /// <summary>
    /// The host is always listed first, with the suffix, and is never in Here.
    /// </summary>
    private string[] People() => Here.Prepend(_person + " (host)").ToArray();

    private Dictionary<string, object?> Reset(string[] items) => new()
    {
        ["type"] = "reset",
        ["items"] = items,
        ["status"] = _status,
        ["board"] = _board,
        ["people"] = People(),
        ["title"] = _title,
    };

    private void Broadcast(Dictionary<string, object?> message)
    {
        var json = ToJson(message);
        lock (_lock)
            foreach (var page in _pages) page.Page.Writer.TryWrite(json);
    }

    private static string ToJson(Dictionary<string, object?> message)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            foreach (var (key, value) in message)
            {
                // Values of any other type are left out of the JSON without notice.
                switch (value)
                {
                    case null: json.WriteNull(key); break;
                    case string s: json.WriteString(key, s); break;
                    case bool b: json.WriteBoolean(key, b); break;
                    case IEnumerable<string> list:
                        json.WriteStartArray(key);
                        foreach (var item in list) json.WriteStringValue(item);
                        json.WriteEndArray();
                        break;
                }
            }
            json.WriteEndObject();
        }
        // Broadcast and the event stream send this text, so it is turned into a string once per
        // message, not once per page.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } // Stop() ends the wait
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
            // The count is raised before the check, so it never stays above 64. An extra
            // connection is dropped without any response.
            if (Interlocked.Increment(ref _connections) > MaxConnections)
            {
                Interlocked.Decrement(ref _connections);
                client.Dispose(); // too busy to queue this one politely
                continue;
            }
            _ = Task.Run(async () =>
            {
                try { await ServeAsync(client); }
                catch (Exception e) when (e is IOException or SocketException or OperationCanceledException
                    or ObjectDisposedException or InvalidDataException) { }
                finally { client.Dispose(); Interlocked.Decrement(ref _connections); }
            });
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var from = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
        using var stream = client.GetStream();
        // Only addresses GuestPage.HomeNetwork accepts get past here, and a null address goes to
        // it as it is. Past this point from is treated as present.
        if (!GuestPage.HomeNetwork(from))
        {
            await Respond(stream, 403, "text/plain", "Forbidden"u8.ToArray());
            return;
        }
        // A stalled request must not hold the connection open indefinitely, so reading it
        // has a deadline.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // The 30-second deadline covers only reading the request. An event stream stays open past
        // it.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        Request? request;
        // A read that is already waiting doesn't watch the token on net48, so the deadline
        // closes the connection under it instead.
        using (timeout.Token.Register(client.Close)) request = await ReadRequest(stream, from!, timeout.Token);
        if (request == null) return;
        await Route(stream, request);
    }

    private static async Task<Request?> ReadRequest(NetworkStream stream, IPAddress from, CancellationToken cancel)
    {
        var head = new List<byte>(1024);
        var one = new byte[1];
        while (head.Count < MaxHead)
        {
            if (await stream.ReadAsync(one, cancel) == 0) return null;
            head.Add(one[0]);
            // The head is read one byte at a time so the read stops exactly at the blank line, and
            // no body bytes are taken from the stream before ReadExactlyAsync.
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r') break;
        }
        // Reaching the limit without a blank line ends the request with no answer.
        if (head.Count >= MaxHead) return null;
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 3) return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        var path = first[1].Split('?')[0];
        // Only /upload may carry a large body: 10 MiB there, and 256 KiB everywhere else.
        var cap = path == "/upload" ? MaxUpload : MaxBody;
        var body = Array.Empty<byte>();
        // A missing, unparsable, zero or negative Content-Length leaves the body empty.
        if (headers.TryGetValue("Content-Length", out var length) && long.TryParse(length, out var n) && n > 0)
        {
            // An oversized body is never read. The request goes on flagged TooBig so the upload
            // route can say why it was refused, and the connection then closes with the unread
            // bytes.
            if (n > cap) return new(first[0], path, headers, [], from) { TooBig = true };
            body = new byte[n];
            await stream.ReadExactlyAsync(body, cancel);
        }
        return new(first[0], path, headers, body, from);
    }

    private async Task Route(NetworkStream stream, Request r)
    {
        switch (r.Method, r.Path)
        {
            case ("GET", "/"):
                var name = NameOf(r);
                await Html(stream, name == null
                    ? GuestPage.Document(GuestPage.JoinBody(_person, "", ""), "")
                    : GuestPage.Document(GuestPage.DiscussionBody(_person, _agents, name), GuestPage.Script));
                break;
            case ("POST", "/join"):
                await JoinAsync(stream, r);
                break;
            case ("GET", "/events"):
                await EventsAsync(stream, r);
                break;
            case ("POST", "/send"):
                await SendAsync(stream, r);
                break;
            case ("POST", "/upload"):
                await UploadAsync(stream, r);
                break;
            case ("GET", var p) when p.StartsWith("/pictures/", StringComparison.Ordinal):
                await PictureAsync(stream, r, Uri.UnescapeDataString(p["/pictures/".Length..]));
                break;
            default:
                await Respond(stream, 404, "text/plain", "Not found"u8.ToArray());
                break;
        }
    }

    /// <summary>A person's name and the join code on the chairperson's screen; the right code
    /// gives the browser a key to come back with.</summary>
    private async Task JoinAsync(NetworkStream stream, Request r)
    {
        if (DateTime.Now < _lockedUntil)
        {
            await Html(stream, GuestPage.Document(
                GuestPage.JoinBody(_person, "Too many wrong codes. Wait a minute, then try again.", ""), ""));
            return;
        }
        var f = Form(r.Body);
        // Runs of whitespace become one space before the name is checked.
        var name = Regex.Replace(f.GetValueOrDefault("name", ""), @"\s+", " ").Trim();
        if (!GuestPage.GuestName.IsMatch(name))
        {
            await Html(stream, GuestPage.Document(GuestPage.JoinBody(_person,
                "Type your name: letters and numbers, up to 30.", name), ""));
            return;
        }
        // "all" and every agent's name are refused, along with the chairperson's, compared without
        // case.
        if (name.Equals(_person, StringComparison.OrdinalIgnoreCase)
            || name.Equals("all", StringComparison.OrdinalIgnoreCase)
            || _agents.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            await Html(stream, GuestPage.Document(GuestPage.JoinBody(_person,
                $"{name} is already in the discussion. Type your own name.", ""), ""));
            return;
        }
        var code = f.GetValueOrDefault("code", "").Replace(" ", "");
        bool locked, wrong, renewed = false;
        // The lock is checked again, the code compared and the misses counted under one lock, so
        // tries arriving at once can't all pass the check before any of them sets it.
        lock (_lock)
        {
            locked = DateTime.Now < _lockedUntil;
            // The length is checked first so a wrong-length entry is counted as a miss before any
            // comparison. FixedTimeEquals keeps the time taken the same however many digits match.
            wrong = !locked && (code.Length != 6
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(Code)));
            if (wrong)
            {
                _wrong++;
                // Every fifth wrong code locks joining for one minute and starts the count again. Five
                // more misses are needed for the next lock.
                if (_wrong >= 5) { _wrong = 0; _lockedUntil = DateTime.Now.AddMinutes(1); }
                // This count is never reset by a correct code or by a lock. Every twentieth miss in
                // total replaces the code, so guessing cannot keep working through one fixed code.
                if (++_wrongTotal >= 20) // thousands of tries would get through in an evening
                {
                    _wrongTotal = 0;
                    Code = GuestPage.NewCode();
                    renewed = true;
                }
            }
            else if (!locked) _wrong = 0;
        }
        if (locked)
        {
            await Html(stream, GuestPage.Document(
                GuestPage.JoinBody(_person, "Too many wrong codes. Wait a minute, then try again.", ""), ""));
            return;
        }
        // Outside the lock, so the handlers it fires can't hold it up.
        if (renewed) CodeChanged?.Invoke(r.From?.ToString() ?? "");
        if (wrong)
        {
            await Html(stream, GuestPage.Document(GuestPage.JoinBody(_person,
                $"That code isn't right. It's the six digits on {_person}'s screen.", name), ""));
            return;
        }
        // 32 random bytes become 64 hex characters, the exact length NameOf accepts. Only the hash
        // is stored; the raw key exists only in the browser's cookie.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            _keys.Keys.Add(GuestPage.Hash(key));
            _keys.Names[GuestPage.Hash(key)] = name;
            _keys.Save();
        }
        // The address is given in IPv4 form, so a client seen as an IPv4-mapped IPv6 address reads
        // in the familiar form.
        Joined?.Invoke(name, r.From?.MapToIPv4().ToString() ?? "");
        await Respond(stream, 303, "text/plain", [], ("Location", "/"),
            ("Set-Cookie", $"{Cookie}={key}; Max-Age=31536000; Path=/; HttpOnly; SameSite=Lax"));
    }

    /// <summary>A page's stream of updates. A comment every few seconds keeps the connection
    /// from being mistaken for a dead one by anything in between.</summary>
    private async Task EventsAsync(NetworkStream stream, Request r)
    {
        var who = NameOf(r);
        if (who == null) { await Respond(stream, 401, "text/plain", []); return; }
        // Each page buffers up to 500 updates. A page that cannot keep up loses its oldest ones
        // instead of growing without bound.
        var page = Channel.CreateBounded<string>(new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });
        var entry = (page, who);
        string first;
        // The page is registered and the transcript copied under one lock, so a Clear cannot fall
        // between the two.
        lock (_lock)
        {
            _pages.Add(entry);
            first = ToJson(Reset(_shown.ToArray()));
        }
        PeopleChanged();
        try
        {
            await WriteText(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\n" +
                "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: keep-alive\r\n\r\n");
            await WriteText(stream, $"data: {first}\n\n");
            while (!_stop.IsCancellationRequested)
            {
                using var beat = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // If nothing arrives for 20 seconds, the wait is cancelled and a comment line is
                // written instead. This is the keep-alive that also shows a dead connection by
                // failing to write.
                beat.CancelAfter(TimeSpan.FromSeconds(20));
                try
                {
                    // False means the channel was completed, by Remove, ForgetDevices or
                    // DisposeAsync, and the stream ends.
                    if (!await page.Reader.WaitToReadAsync(beat.Token)) return;
                    while (page.Reader.TryRead(out var message))
                        await WriteText(stream, $"data: {message}\n\n");
                }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                {
                    await WriteText(stream, ": still here\n\n");
                }
            }
        }
        finally
        {
            // Remove and ForgetDevices may already have taken the entry out, and removing it again
            // does nothing.
            lock (_lock) _pages.Remove(entry);
            PeopleChanged();
        }
    }

    /// <summary>A message from a page, with the header a form cannot set so no ordinary web
    /// page elsewhere can send one for them.</summary>
    private async Task SendAsync(NetworkStream stream, Request r)
    {
        var who = NameOf(r);
        if (who == null || r.Header("X-Symposium") != "1")
        {
            await Respond(stream, 403, "text/plain", []);
            return;
        }
        string text;
        try
        {
            using var json = JsonDocument.Parse(r.Body);
            text = json.RootElement.TryGetProperty("text", out var t) ? (t.GetString() ?? "").Trim() : "";
        }
        catch (JsonException) { text = ""; }
        if (text.Length == 0) { await Respond(stream, 400, "text/plain", []); return; }
        if (text.Length > MaxMessage)
        {
            await Json(stream, false, $"That's too long (over {MaxMessage:N0} characters).");
            return;
        }
        // Escaping the bracket keeps a guest's own text from reading as a link into the
        // attachments folder. Add collects picture names from message text through
        // Symposium.PictureLink, so an unescaped link would put a name in _pictures and let that
        // file be served.
        text = text.Replace("](attachments/", @"]\(attachments/", StringComparison.OrdinalIgnoreCase);

        // The response does not wait for the round to finish, so a browser never times out
        // and a message sent while one is running is held as a question rather than refused.
        var now = Sent?.Invoke(who, text) ?? false;
        await Respond(stream, 200, "application/json", Encoding.UTF8.GetBytes(ToJson(new()
        {
            ["ok"] = true,
            ["queued"] = !now
        })));
    }

    /// <summary>A picture the transcript shows: only one already sent, only a picture (so a
    /// script can never be served), and only to someone who has joined.</summary>
    private async Task PictureAsync(NetworkStream stream, Request r, string name)
    {
        bool known;
        lock (_lock) known = _pictures.Contains(name);
        var path = Path.Combine(_attachments, name);
        // Five conditions must all hold: the caller has joined, the name matches SafeName, the
        // name is a picture, it was seen in the transcript, and the file exists. Anything else
        // answers 404, so the response does not reveal which check failed.
        if (NameOf(r) == null || !GuestPage.SafeName.IsMatch(name) || Attachments.Of(name) != Attachments.Kind.Picture
            || !known || !File.Exists(path))
        {
            await Respond(stream, 404, "text/plain", []);
            return;
        }
        await Respond(stream, 200, GuestPage.PictureType(name), await File.ReadAllBytesAsync(path));
    }

    /// <summary>A file sent for the discussion to read, checked for its kind, size and content
    /// before the caller is handed it.</summary>
    private async Task UploadAsync(NetworkStream stream, Request r)
    {
        var who = NameOf(r);
        if (who == null || r.Header("X-Symposium") != "1")
        {
            await Respond(stream, 403, "text/plain", []);
            return;
        }
        var name = Uri.UnescapeDataString(r.Header("X-File-Name")).Trim();
        // A name is not a path, from any browser.
        name = Path.GetFileName(name.Replace('\\', '/').Split('/')[^1]);
        var big = $"That file is too big (over {MaxUpload / 1_000_000} MB).";
        // Names are limited to 1 to 120 characters and to a kind that Attachments recognises.
        if (name.Length == 0 || name.Length > 120 || Attachments.Of(name) == Attachments.Kind.Other)
        {
            await Json(stream, false, "That kind of file can't be shared: pictures, PDFs, text and code files, and Word and Excel files can.");
            return;
        }
        // Size is judged after the kind, so a wrong kind is reported first even for a file that is
        // too big.
        if (r.TooBig) { await Json(stream, false, big); return; }
        if (r.Body.Length == 0) { await Json(stream, false, "That file is empty."); return; }
        if (!Attachments.LooksLike(name, r.Body))
        {
            await Json(stream, false, "That file isn't what its name says it is, so it can't be shared.");
            return;
        }
        if (Uploaded == null) { await Json(stream, false, "Files can't be shared right now."); return; }
        // A file is held in memory until the chairperson looks at it, so how many of them
        // wait at once is limited.
        if (Interlocked.Increment(ref _waitingUploads) > MaxWaitingUploads)
        {
            Interlocked.Decrement(ref _waitingUploads);
            await Json(stream, false, $"{_person} hasn't looked at the files already sent yet. Try again in a moment.");
            return;
        }
        Uploaded(who, name, r.Body);
        await Json(stream, true, null);
    }

    /// <summary>Who a page's key belongs to, or null for a browser that has not joined.</summary>
    private string? NameOf(Request r)
    {
        // Only the first cookie with this exact case-sensitive name is used. Its value is
        // everything after the equals sign.
        var key = r.Header("Cookie").Split(';').Select(c => c.Trim())
            .FirstOrDefault(c => c.StartsWith(Cookie + "=", StringComparison.Ordinal))?[(Cookie.Length + 1)..];
        // A cookie of any length other than 64 is not looked up at all.
        if (key is not { Length: 64 }) return null;
        var hashed = GuestPage.Hash(key);
        // A key stored without a name still counts as joined, under _fallback.
        lock (_lock) return _keys.Keys.Contains(hashed) ? _keys.Names.GetValueOrDefault(hashed, _fallback) : null;
    }

    private static Dictionary<string, string> Form(byte[] body)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
            // A field with no "=" gets an empty value. When a field name repeats, the last value
            // wins.
            fields[Decode(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "" : Decode(pair[(eq + 1)..]);
        }
        return fields;
    }

    private static Task Html(NetworkStream stream, (string Body, string Csp) page) =>
        Respond(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page.Body),
            ("Content-Security-Policy", page.Csp));

    /// <summary>The page reads the answer, so what went wrong says what to do rather than
    /// nothing.</summary>
    private static Task Json(NetworkStream stream, bool ok, string? why) =>
        Respond(stream, 200, "application/json", Encoding.UTF8.GetBytes(ToJson(why == null
            ? new() { ["ok"] = ok }
            : new() { ["ok"] = ok, ["why"] = why })));

    private static async Task Respond(NetworkStream stream, int status, string type, byte[] body, params (string Name, string Value)[] headers)
    {
        // Any status not listed, including 404, is labelled "Not Found".
        var reason = status switch { 200 => "OK", 303 => "See Other", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", _ => "Not Found" };
        var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
        // Every plain response closes the connection, so each request arrives on its own
        // connection.
        head.Append($"Content-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n");
        head.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY\r\n");
        foreach (var (name, value) in headers) head.Append($"{name}: {value}\r\n");
        head.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    private static async Task WriteText(NetworkStream stream, string text)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
        await stream.FlushAsync();
    }

    private sealed record Request(string Method, string Path, Dictionary<string, string> Headers, byte[] Body, IPAddress? From)
    {
        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : "";
        public bool TooBig { get; init; }
    }
}
