using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxteVia;

/// <summary>What <see cref="GuestHost"/> shows a guest's browser: the join page, the discussion
/// page and its script, each message as HTML; and the small rules it checks guests by.</summary>
public static class GuestPage
{
    /// <summary>A new join code: six digits from the cryptographic generator, so no code tells
    /// anything about the next.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    /// <summary>This computer's IPv4 address on the home network, a Wi-Fi one first; null when it
    /// has none.</summary>
    public static string? HomeAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : 1)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && HomeNetwork(a))
        ?.ToString();

    /// <summary>Whether an address is this computer or on the home network: loopback, the private
    /// ranges, link-local, and the 100.64/10 range a private VPN hands out. No address is not.</summary>
    public static bool HomeNetwork(IPAddress? address)
    {
        if (address is null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        return address.AddressFamily == AddressFamily.InterNetwork
            ? b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
              || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && (b[1] & 0xC0) == 64)
            : address.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC; // fe80::/10, and fc00::/7 (unique local)
    }

    /// <summary>A name a guest may join under: letters and numbers (with spaces, dots, dashes and
    /// apostrophes between), up to 30.</summary>
    public static Regex GuestName { get; } = new(@"^[\p{L}\p{N}][\p{L}\p{N} .'-]{0,29}$", RegexOptions.Compiled);

    /// <summary>A picture's name as the transcript links it (see <see cref="Symposium.PictureLink"/>):
    /// a bare file name, never a path.</summary>
    public static Regex SafeName { get; } = new(@"^[A-Za-z0-9._-]+$", RegexOptions.Compiled);

    /// <summary>A guest key as <see cref="GuestKeys"/> stores it: SHA-256, in hex. The key itself
    /// stays in the browser's cookie.</summary>
    public static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>The content type a picture is served with, by its extension.</summary>
    public static string PictureType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    /// <summary>Picture links become the picture, served by the host; links to other files keep
    /// only their name. Group 1 is a picture's file, group 2 a file's label.</summary>
    private static readonly Regex Links = new(Symposium.PictureLink + "|" + Attachments.FileLink, RegexOptions.Compiled);

    /// <summary>One message as the page shows it. Every piece of text is encoded, so nothing a
    /// speaker writes becomes markup.</summary>
    public static string Html(ChatMessage m)
    {
        var role = m.Kind switch { MessageKind.System => "system", MessageKind.Error => "error", MessageKind.User => "user", _ => "agent" };
        // A steps block reads as the written-out list, as in the program's own window.
        var text = m.Kind == MessageKind.Agent ? Steps.ForChat(m.Text, "") : m.Text;
        var body = new StringBuilder();
        var at = 0;
        foreach (Match link in Links.Matches(text))
        {
            body.Append(E(text[at..link.Index]));
            body.Append(link.Groups[1].Success ? $"<img src=\"/pictures/{link.Groups[1].Value}\" alt=\"\">" : "📎 " + E(link.Groups[2].Value));
            at = link.Index + link.Length;
        }
        body.Append(E(text[at..]));
        return $"<section class=\"msg {role}\"><header><b style=\"color:{RefereeBoardHtml.GuestColor(m.Speaker)}\">{E(m.Speaker)}</b>" +
               $"<span>{m.At:h:mm tt}</span></header><div class=\"body\">{body}</div></section>";
    }

    /// <summary>The join page: a name and the code, posted to /join. <paramref name="error"/> says
    /// what was wrong with the last try; <paramref name="name"/> is given back to the field.</summary>
    public static string JoinBody(string person, string error, string name) =>
        $"<main class=\"join\"><h1>Join {E(person)}'s discussion</h1>" +
        $"<p>Type your name, and the six-digit code on {E(person)}'s screen.</p>" +
        (error.Length > 0 ? $"<p class=\"error\">{E(error)}</p>" : "") +
        "<form method=\"post\" action=\"/join\">" +
        $"<label>Your name<input name=\"name\" value=\"{E(name)}\" maxlength=\"30\" autocomplete=\"name\" required autofocus></label>" +
        "<label>Code<input name=\"code\" inputmode=\"numeric\" autocomplete=\"one-time-code\" maxlength=\"7\" required></label>" +
        "<button>Join</button></form></main>";

    /// <summary>The discussion page for the guest <paramref name="name"/>: the transcript, the
    /// board beside it, and a box to write in or send a file from. <see cref="Script"/> fills it.</summary>
    public static string DiscussionBody(string person, IReadOnlyList<string> agents, string name) =>
        "<header class=\"bar\"><h1 id=\"title\"></h1><span id=\"people\"></span></header>" +
        "<div class=\"page\"><main id=\"log\"></main><aside id=\"board\" hidden></aside></div>" +
        "<footer><div id=\"status\"></div><form id=\"send\">" +
        $"<textarea id=\"text\" rows=\"3\" maxlength=\"20000\" placeholder=\"Write as {E(name)} to {E(string.Join(", ", agents.Append(person)))}\"></textarea>" +
        $"<label class=\"file\" title=\"Send a file: {E(person)} adds it to the discussion\">📎<input type=\"file\" id=\"file\" accept=\"{E(string.Join(",", Attachments.Accepted))}\"></label>" +
        "<button>Send</button></form><div id=\"note\"></div></footer>";

    /// <summary>The discussion page's script: it reads GuestHost's event stream (reset, add,
    /// status, board, title, people) and posts messages to /send and files to /upload.</summary>
    public const string Script = """
        (function () {
          var $ = function (id) { return document.getElementById(id); };
          var log = $('log'), text = $('text'), note = $('note');
          function board(html) { $('board').innerHTML = html || ''; $('board').hidden = !html; }
          function people(names) { $('people').textContent = names.join(', '); }
          var events = new EventSource('/events');
          events.onmessage = function (e) {
            var d = JSON.parse(e.data);
            var end = window.innerHeight + window.scrollY >= document.body.scrollHeight - 80;
            switch (d.type) {
              case 'reset':
                log.innerHTML = d.items.join('');
                $('status').textContent = d.status; board(d.board); people(d.people); $('title').textContent = d.title;
                end = true;
                break;
              case 'add': log.insertAdjacentHTML('beforeend', d.html); break;
              case 'status': $('status').textContent = d.text; break;
              case 'board': board(d.html); break;
              case 'title': $('title').textContent = d.text; break;
              case 'people': people(d.names); break;
            }
            if (end) window.scrollTo(0, document.body.scrollHeight);
          };
          // A stream refused for good (this browser was removed) shows the join page again.
          events.onerror = function () { if (events.readyState === EventSource.CLOSED) location.reload(); };
          function post(path, headers, body) {
            headers['X-Symposium'] = '1';
            return fetch(path, { method: 'POST', headers: headers, body: body, credentials: 'same-origin' })
              .then(function (r) { return r.ok ? r.json() : { ok: false, why: "That didn't go through. Reload the page and try again." }; },
                    function () { return { ok: false, why: "The discussion can't be reached. Is sharing still on?" }; });
          }
          $('send').onsubmit = function (e) {
            e.preventDefault();
            var t = text.value.trim();
            if (!t) return;
            post('/send', { 'Content-Type': 'application/json' }, JSON.stringify({ text: t })).then(function (r) {
              if (r.ok) text.value = '';
              note.textContent = !r.ok ? r.why : r.queued ? 'Sent. It waits its turn: the AIs answer it after the current round.' : '';
            });
          };
          $('file').onchange = function () {
            var f = this.files[0];
            this.value = '';
            if (!f) return;
            note.textContent = 'Sending ' + f.name + '…';
            post('/upload', { 'X-File-Name': encodeURIComponent(f.name) }, f).then(function (r) {
              note.textContent = r.ok ? f.name + ' is sent. It joins the discussion once the host adds it.' : r.why;
            });
          };
        })();
        """;

    /// <summary>A whole page around <paramref name="body"/>, and the content-security policy it is
    /// served with: nothing from elsewhere, and no script but <paramref name="script"/>, allowed by
    /// its hash.</summary>
    public static (string Body, string Csp) Document(string body, string script)
    {
        var scripts = script.Length == 0 ? "'none'"
            : $"'sha256-{Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(script)))}'";
        // Inline styles stay allowed: the board and the names are coloured by style attributes.
        var csp = $"default-src 'none'; script-src {scripts}; style-src 'unsafe-inline'; img-src 'self'; " +
                  "connect-src 'self'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'";
        var html = "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
                   "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                   $"<title>{AppInfo.Name}</title><style>{Style}</style></head><body>{body}" +
                   (script.Length == 0 ? "" : $"<script>{script}</script>") + "</body></html>";
        return (html, csp);
    }

    private const string Style = """
        :root{--window:#fff;--surface:#f5f5f7;--border:#d8d8de;--text:#1d1d1f;--muted:#6e6e73;--accent:#2f6fdb;--error:#c62828;
        --claude:#c15f3c;--codex:#10a37f;--gemini:#3b78e7;color-scheme:light dark}
        @media (prefers-color-scheme:dark){:root{--window:#1e1e20;--surface:#2a2a2d;--border:#3a3a3e;--text:#ececf0;--muted:#9a9aa2;--accent:#6ea0ff;--error:#ff6b6b}}
        body{margin:0;background:var(--window);color:var(--text);font:15px/1.5 -apple-system,"Segoe UI",sans-serif}
        .join{max-width:360px;margin:12vh auto;padding:0 20px}.join label{display:block;margin:12px 0;color:var(--muted)}
        input,textarea,button{font:inherit;color:var(--text);background:var(--surface);border:1px solid var(--border);border-radius:8px;padding:8px 10px}
        .join input{display:block;width:100%;box-sizing:border-box;margin-top:4px}button{cursor:pointer;background:var(--accent);color:#fff;border:0}
        .error{color:var(--error)}
        .bar{position:sticky;top:0;display:flex;gap:16px;align-items:baseline;padding:8px 20px;background:var(--window);border-bottom:1px solid var(--border)}
        .bar h1{font-size:16px;margin:0}.bar span{color:var(--muted);font-size:13px}
        .page{display:flex;gap:20px;padding:16px 20px 150px}#log{flex:1;min-width:0}
        #board{width:34%;font-size:13.5px;border-left:1px solid var(--border);padding-left:16px}#board[hidden]{display:none}
        .msg{margin:0 0 14px}.msg header{display:flex;gap:12px;align-items:baseline}.msg header span{color:var(--muted);font-size:12.5px}
        .msg .body{white-space:pre-wrap;overflow-wrap:anywhere}.msg img{max-width:100%;border-radius:6px}
        .msg.system .body{color:var(--muted)}.msg.error .body{color:var(--error)}
        footer{position:fixed;bottom:0;left:0;right:0;padding:8px 20px 12px;background:var(--window);border-top:1px solid var(--border)}
        #status,#note{color:var(--muted);font-size:13px;min-height:1em}
        form#send{display:flex;gap:8px;align-items:flex-end}#text{flex:1;resize:vertical}
        .file{cursor:pointer;padding:8px}.file input{display:none}
        @media (max-width:700px){.page{flex-direction:column}#board{width:auto;border:0;padding:0}}
        """;

    private static string E(string text) => WebUtility.HtmlEncode(text);
}
