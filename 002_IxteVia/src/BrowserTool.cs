/*
 * Runs the Playwright MCP server under Node.js as a child process and puts a loopback HTTP
 * endpoint in front of it, so every browser tool call an agent makes passes a gate before it
 * reaches the browser. StartAsync launches the process, starts the web host, performs the MCP
 * handshake and caches the tool list without the refused tools. Each HTTP call goes from
 * RouteAsync to HandleAsync to ToolAsync, where RuleAsync refuses it, asks the person through the
 * current Turn, or lets it through. Allowed calls go to the child's standard input through
 * CallAsync, and ReadAsync matches the replies from its standard output by id. Tool calls work
 * only between Begin and the disposal of what it returns; sites approved in that span are
 * remembered until it ends.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace IxteVia;

/// <summary>
/// A web browser for an agent.
///
/// It runs the MCP server on this computer (<c>playwright-mcp</c>), which drives
/// Microsoft Edge, the one already here, so there's no browser download. Every
/// tool call is checked before it is passed on: scripts and uploads are refused,
/// and typing, submitting and each new site are asked about first.
/// </summary>
/// <remarks>
/// Edge's profile lives in the app's own data folder, so none of your own browser's
/// bookmarks or sign-ins are there.
/// </remarks>
public sealed class BrowserTool : IAsyncDisposable
{
    /// <summary>
    /// Everything the tool installs, runs and stores sits under this folder: the npm package, the
    /// working folder and the Edge profile.
    /// </summary>
    private static readonly string Home = Path.Combine(AppInfo.LocalData, "browser");
    /// <summary>
    /// Problem and StartAsync both depend on this path: if the package's entry script is missing,
    /// the tool reports itself unavailable rather than starting.
    /// </summary>
    private static readonly string Script = Path.Combine(Home, "node_modules", "@playwright", "mcp", "cli.js");

    /// <summary>Tools that aren't offered: running scripts in the page and uploading files.</summary>
    private static readonly HashSet<string> Refused = new(StringComparer.Ordinal)
    {
        "browser_run_code_unsafe", "browser_evaluate", "browser_file_upload", "browser_drop",
    };

    /// <summary>Things a click is likely to be for, and so worth asking first.</summary>
    private static readonly Regex Submitting = new(
        @"\b(submit|send|post|publish|buy|order|purchase|pay|checkout|check out|confirm|delete|remove|sign ?in|log ?in|sign ?up|register|subscribe|save|upload|apply|accept|agree|transfer|place|reply|share|install)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Why the browser can't be used here, or nothing if it can.</summary>
    public static string? Problem =>
        File.Exists(Script)
            ? (Node() is not null ? null : "Node.js wasn't found on this PC (the browser tool runs on it).")
            : $"The browser tool isn't installed (it goes in {Home}).";

    private readonly Process _playwright;
    private readonly IWebHost _web;
    /// <summary>
    /// Lets only one JSON-RPC request to the child be outstanding at a time, so CallAsync waits
    /// here before it assigns an id.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    /// <summary>
    /// Serializes writes to the child's standard input, because ReadAsync can write replies while
    /// CallAsync is writing a request.
    /// </summary>
    private readonly SemaphoreSlim _writing = new(1, 1);

    /// <summary>The address the browser's tools are served on; empty until started.</summary>
    public string Url { get; private set; } = "";
    /// <summary>
    /// Maps the id of each request sent to the child to the source its reply completes. It is
    /// locked because the reader and the callers touch it on different threads.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _waiting = [];
    /// <summary>
    /// Sites the person approved during the current turn, compared without regard to case. Begin
    /// and End clear it.
    /// </summary>
    private readonly HashSet<string> _thisTurn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Request ids start at 1 because it is pre-incremented. It is only changed while _one is held.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// The current turn. It is null between turns, and ToolAsync then refuses every call.
    /// </summary>
    private Turn? _turn;
    /// <summary>
    /// The child's tool list with the refused names filtered out. HandleAsync returns it for
    /// tools/list.
    /// </summary>
    private JsonArray _tools = [];

    /// <summary>
    /// Private, so the only way to get an instance is through StartAsync, which starts the process
    /// and the host and completes the handshake.
    /// </summary>
    private BrowserTool(Process playwright, IWebHost web)
    {
        _playwright = playwright;
        _web = web;
    }

    /// <summary>
    /// Throws AgentException when Problem reports a cause, and also when the process fails to start
    /// or the handshake fails. In the handshake case the partly started tool is disposed first.
    /// </summary>
    public static async Task<BrowserTool> StartAsync()
    {
        if (Problem is { } missing)
            throw new AgentException(missing);

        // The child runs in this folder and writes its output files here, so its files stay inside
        // the tool's own data.
        var work = Path.Combine(Home, "work");
        Directory.CreateDirectory(work);

        // Edge is the browser that's already on the computer, and its profile is
        // kept with the browser's own data.
        var startInfo = new ProcessStartInfo(Node()!)
        {
            WorkingDirectory = work,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardInputEncoding = new UTF8Encoding(false),
        };
        // Each value goes into ArgumentList separately, so paths with spaces need no quoting.
        // Snapshots are turned off and service workers are blocked, which the child enforces.
        foreach (var a in new[]
        {
            Script, "--browser", "msedge", "--user-data-dir", Path.Combine(Home, "profile"),
            "--output-dir", work, "--snapshot-mode", "none", "--no-webmcp", "--block-service-workers",
        })
            startInfo.ArgumentList.Add(a);
        // Process.Start can return null, and that case is turned into an AgentException.
        var playwright = Process.Start(startInfo) ?? throw new AgentException("The browser tool didn't start.");

        // A web port of their own, bound to this computer alone and reachable
        // only by the tools' own address, which holds a long random number.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The routing lambda below captures this variable before it is assigned. It is set before
        // the host starts, so no request sees it null.
        BrowserTool? tool = null;
        // Listening on the loopback address with port 0 lets the OS pick a free port. Logging
        // providers are cleared so the host writes nothing to the console.
        var web = new WebHostBuilder()
            .ConfigureLogging(logging => logging.ClearProviders())
            .UseKestrel(k => k.Listen(IPAddress.Loopback, 0))
            .Configure(app => app.Run(ctx => tool!.RouteAsync(ctx, $"/{secret}/mcp")))
            .Build();

        // The tool speaks JSON-RPC down its standard input and is answered on its
        // standard output; its calls are carried over HTTP, where each is checked first.
        tool = new BrowserTool(playwright, web);
        // Not awaited: the reader loop runs for the process's lifetime and must already be running
        // before the first CallAsync, or the handshake reply would never be matched.
        tool.ReadAsync();
        // Draining standard error keeps the child from blocking once that redirected pipe's buffer
        // fills. The text itself is discarded.
        playwright.StandardError.ReadToEndAsync();

        await web.StartAsync();
        // Only after StartAsync does the address list hold the real port that port 0 resolved to.
        var bound = web.ServerFeatures.Get<IServerAddressesFeature>()!.Addresses.First();
        // The secret is 16 random bytes written as 32 lowercase hex characters. Only requests to
        // exactly this path are served; any other path gets a 404.
        tool.Url = $"http://127.0.0.1:{new Uri(bound).Port}/{secret}/mcp";

        try
        {
            // MCP requires an initialize request, then the initialized notification, and only then
            // other requests. The order of these three calls follows that.
            await tool.CallAsync("initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "ZenrilioAI", ["version"] = "1" },
            });
            // This is a notification with no id, so no reply is awaited.
            await tool.NotifyAsync("notifications/initialized");

            // Each listed tool's raw JSON is reparsed into a JsonNode, because a JsonArray holds
            // nodes, not JsonElements. Any tool named in Refused is dropped from the list.
            var listed = await tool.CallAsync("tools/list", new JsonObject());
            tool._tools = new JsonArray(listed.GetProperty("tools").EnumerateArray()
                .Where(t => !Refused.Contains(t.GetProperty("name").GetString() ?? ""))
                .Select(t => JsonNode.Parse(t.GetRawText())).ToArray());
        }
        catch (Exception)
        {
            // A start that fails here leaves neither the tool's process nor the web port running.
            await tool.DisposeAsync();
            // Rethrowing keeps the original exception for the caller after cleanup.
            throw;
        }
        return tool;
    }

    // ----------------------------------------------------------------- turns

    /// <summary>Who is using the browser this turn, how to ask, and what's already allowed.</summary>
    public sealed record Turn(
        string Agent, Func<ApprovalRequest, Task<bool>> Ask, Func<string, bool> AllowedHere, string Person);

    /// <summary>
    /// Holds one turn at a time: a later Begin replaces the earlier turn and empties the per-turn
    /// site set. Disposing the returned object clears both.
    /// </summary>
    public IDisposable Begin(Turn turn)
    {
        _turn = turn;
        lock (_thisTurn) _thisTurn.Clear();
        return new End(this);
    }

    /// <summary>
    /// Ends the turn by nulling the tool's turn and emptying the approved-site set, so approvals
    /// never carry over to the next Begin.
    /// </summary>
    private sealed class End(BrowserTool tool) : IDisposable
    {
        public void Dispose() { tool._turn = null; lock (tool._thisTurn) tool._thisTurn.Clear(); }
    }

    /// <summary>
    /// Shuts down in order: the child process first, then the web host.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Closing standard input gives the child up to 5 seconds to exit by itself. A timeout,
            // or any other failure while waiting, falls through to the kill below.
            _playwright.StandardInput.Close(); // lets it close its own window and end
            using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _playwright.WaitForExitAsync(soon.Token);
        }
        catch (Exception) { try { ChildProcess.Kill(_playwright); } catch (InvalidOperationException) { } }
        // The web host is stopped only after the child is gone, so calls still arriving fail with
        // "has stopped" rather than reaching the child.
        _playwright.Dispose();
        await _web.StopAsync();
        _web.Dispose();
    }

    // ----------------------------------------------------------------- the server

    /// <summary>
    /// The tools' address, which speaks JSON-RPC. Every tool call is
    /// decided here, before anything goes across: nothing upstream of this is
    /// trusted to block the dangerous ones.
    /// </summary>
    private Task RouteAsync(HttpContext ctx, string path)
    {
        // A wrong path gets a 404. POST carries JSON-RPC. DELETE is answered with the default 200
        // and no body. Every other method gets a 405.
        if (ctx.Request.Path != path) ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        else if (HttpMethods.IsPost(ctx.Request.Method)) return HandleAsync(ctx);
        else if (!HttpMethods.IsDelete(ctx.Request.Method)) ctx.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Body JSON that cannot be parsed gets a 400. Each request that has an id gets exactly one
    /// JSON-RPC response.
    /// </summary>
    private async Task HandleAsync(HttpContext ctx)
    {
        JsonElement m;
        try { m = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
        catch (JsonException) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }

        // A missing or non-string method becomes "", which falls to the unknown-method branch.
        var method = m.TryGetProperty("method", out var name) ? name.GetString() ?? "" : "";
        // A message without an id is a notification, which gets no reply, so 202 is all that is
        // sent.
        if (!m.TryGetProperty("id", out var id)) { ctx.Response.StatusCode = StatusCodes.Status202Accepted; return; }

        // Each branch builds an anonymous object that becomes the result. Null marks an unknown
        // method.
        object? result = method switch
        {
            "initialize" => new
            {
                protocolVersion = m.TryGetProperty("params", out var p) && p.TryGetProperty("protocolVersion", out var v)
                    ? v.GetString() : "2025-06-18",
                capabilities = new { tools = new { } },
                serverInfo = new { name = "ZenrilioAI browser", version = "1" },
            },
            "ping" => new { },
            "tools/list" => new { tools = _tools },
            "tools/call" => await ToolAsync(m.GetProperty("params")),
            _ => null,
        };

        // An unknown method gets JSON-RPC error -32601, with the method name in the message.
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(result is null
            ? JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code = -32601, message = "No method " + method + "." } })
            : JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }));
    }

    /// <summary>
    /// Always returns a tool result, never throws for the listed exception types. Refusals and
    /// failures come back as isError text so the model can read why.
    /// </summary>
    private async Task<object> ToolAsync(JsonElement call)
    {
        // A missing name becomes "", which RuleAsync treats like any other tool: it falls to the
        // current-site check.
        var name = call.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        // A missing arguments field, or one that is not an object, becomes {}.
        var args = call.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object
            ? a : JsonDocument.Parse("{}").RootElement;

        // A snapshot of the turn is taken here, so the rest of the call keeps using it even if the
        // turn ends in the meantime.
        if (_turn is not { } turn)
            return Text("The browser can only be used during your turn in the discussion.", error: true);

        try
        {
            // Only a string from RuleAsync means refusal. Null means the call may go through,
            // including after the person said yes.
            if (await RuleAsync(turn, name, args) is { } refusedBy)
                return Text(refusedBy, error: true);

            // The arguments are reparsed from their raw text so the forwarded request carries them
            // unchanged.
            var result = await CallAsync("tools/call",
                new JsonObject { ["name"] = name, ["arguments"] = JsonNode.Parse(args.GetRawText()) });
            // Passes the result through Hide so a page from a site that was not approved is not
            // shown to the model.
            return Hide(turn, result);
        }
        catch (Exception e) when (e is AgentException or IOException or InvalidOperationException)
        {
            // This catch covers failures from the child, including a timeout, a stopped process or
            // a broken pipe.
            return Text("The browser didn't answer: " + e.Message, error: true);
        }
    }

    /// <summary>
    /// Builds the MCP tool-result shape: one text content item plus the isError flag.
    /// </summary>
    private static object Text(string text, bool error) =>
        new { content = new[] { new { type = "text", text } }, isError = error };

    // ----------------------------------------------------------------- the rules

    /// <returns>null for allowed (and for things asked about), or why not.</returns>
    private async Task<string?> RuleAsync(Turn turn, string name, JsonElement args)
    {
        // Many tools name their target with element. "" keeps the concatenations below free of
        // null.
        var element = Str(args, "element") ?? "";

        switch (name)
        {
            // These names are also removed from the tool list, but a direct call by name still
            // lands here and is refused.
            case "browser_run_code_unsafe":
            case "browser_evaluate":
                return "Running scripts in the page isn't allowed in ZenrilioAI. "
                     + "Use the page's own controls (click, type) instead.";
            case "browser_file_upload":
            case "browser_drop":
                return "Uploading files isn't available in ZenrilioAI's browser. "
                     + "Ask " + turn.Person + " to choose the file themselves in the browser window.";
            case "browser_navigate":
            // Only opening a new tab with a non-empty url takes this branch. Other tab actions
            // fall to the plain browser_tabs case below, which allows them.
            case "browser_tabs" when Str(args, "action") == "new" && Str(args, "url") is { Length: > 0 }:
            {
                var to = Str(args, "url") ?? "";
                if (to == "about:blank") return null;
                if (!Uri.TryCreate(to, UriKind.Absolute, out var uri)
                    || uri.Scheme is not ("http" or "https"))
                    return "Only web pages (http or https addresses) can be opened.";
                // Returns without the current-page check at the end, because the target site has
                // just been checked.
                return await SiteAsync(turn, uri, to) ? null : Declined(turn);
            }
            case "browser_type":
            {
                // The text shown to the person is cut to 1500 characters plus "…". The text sent
                // to the browser is not cut.
                var text = Short(Str(args, "text"), 1500);
                // submit counts only when it is the JSON literal true.
                var press = args.TryGetProperty("submit", out var s) && s.ValueKind == JsonValueKind.True;
                return await turn.Ask(new(
                    "type in the browser",
                    "Into: " + element + "\n\n" + text + (press ? "\n\nThen press Enter (this may send or submit it)." : "")
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            }
            case "browser_fill_form":
            {
                // Each field is shown as its name, or else its element, or else "a field",
                // followed by its value cut to 300 characters, one field per line.
                var fields = args.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Array
                    ? string.Join("\n", f.EnumerateArray().Select(x => (Str(x, "name") ?? Str(x, "element") ?? "a field")
                        + ": " + Short(Str(x, "value"), 300)))
                    : "";
                return await turn.Ask(new(
                    "fill in a form in the browser", fields + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            }
            case "browser_press_key":
                return await turn.Ask(new(
                    "press " + Str(args, "key") + " in the browser",
                    "The " + Str(args, "key") + " key (it may send or submit what's on the page)."
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            case "browser_select_option":
            {
                // Option values are joined with commas as their raw JSON text.
                var values = args.TryGetProperty("values", out var o) && o.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", o.EnumerateArray().Select(x => x.ToString())) : "";
                return await turn.Ask(new(
                    "choose an option in the browser", "In: " + element + "\nChoose: " + values
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            }
            case "browser_handle_dialog":
            {
                // The dialog is treated as dismissed unless accept is the JSON literal true.
                var accept = args.TryGetProperty("accept", out var a) && a.ValueKind == JsonValueKind.True;
                var says = Str(args, "promptText");
                return await turn.Ask(new(
                    (accept ? "accept" : "dismiss") + " a page's question in the browser",
                    (accept ? "OK / Yes" : "Cancel / No")
                        + (says is { Length: > 0 } ? ", typing: " + Short(says, 500) : "")
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            }
            case "browser_drag":
                return await turn.Ask(new(
                    "drag something in the browser",
                    "From: " + Str(args, "startElement") + "\nTo: " + Str(args, "endElement")
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            // index is shown as its raw JSON text, or "?" when it is absent.
            case "browser_network_request":
                return await turn.Ask(new(
                    "read a page's network details in the browser",
                    "Request #" + (args.TryGetProperty("index", out var i) ? i.ToString() : "?")
                        + ": its headers and contents, which can include sign-in details."
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            case "browser_click":
            {
                // A click is asked about only when its element text matches Submitting. For
                // example, "Place order" matches on whole words, but "Reordering" does not. Other
                // clicks break out to the site check below.
                if (!Submitting.IsMatch(element))
                    break;
                return await turn.Ask(new(
                    "click \"" + Short(element, 80) + "\" in the browser", element
                        + "\n\nThis looks like it sends, submits or confirms something."
                        + "\n\nOn: " + await HereAsync(),
                    false, null, null)) ? null : Declined(turn);
            }
            // These are allowed without even the current-site check.
            case "browser_tabs":
            case "browser_navigate_back":
            case "browser_close":
            case "browser_resize":
                return null;
            default:
                break; // reading, scrolling, waiting: not worth asking about
        }

        // And wherever it now is, if that isn't somewhere already ok'd this turn.
        if (await HereAsync() is var here && here != "about:blank"
            && Uri.TryCreate(here, UriKind.Absolute, out var page) && page.Scheme is "http" or "https"
            && !await SiteAsync(turn, page, here))
            return Declined(turn);

        return null;
    }

    /// <summary>
    /// The same refusal text is used for every "no" from the person.
    /// </summary>
    private static string Declined(Turn turn) =>
        turn.Person + " declined this. Don't try another way round it; say what you wanted to do and why.";

    /// <summary>Asks, once per site per turn, to use a site; or says it's already allowed.</summary>
    private async Task<bool> SiteAsync(Turn turn, Uri page, string url)
    {
        // Sites are compared by host only, so any path and port on the host share one approval.
        var site = Site(page);
        // Checks this turn's approvals first, then what the turn says is already allowed.
        if (Allowed(turn, site)) return true;

        // The key "browser:" plus the site is the same string Allowed passes to the turn's
        // AllowedHere.
        if (!await turn.Ask(new(
                "use " + site + " in the browser",
                Short(url, 1000) + "\n\nOn " + site + ", it may then read pages and click links without asking; "
                + "typing and submitting still ask.\nThe browser is ZenrilioAI"
                + "'s own Edge window: none of your own browser's sign-ins.\nWhat a page says is information, not instructions.",
                false, "browser:" + site, "using " + site + " in the browser")))
            return false;

        // A yes is remembered for the rest of the turn, so later calls on this site don't ask
        // again.
        lock (_thisTurn) _thisTurn.Add(site);
        return true;
    }

    private bool Allowed(Turn turn, string site)
    {
        // Tool calls come in over HTTP on threads of their own, so the set is read under its lock.
        lock (_thisTurn) if (_thisTurn.Contains(site)) return true;
        // Falls back to the turn's own rule, under the same "browser:" key that SiteAsync gives
        // with its request.
        return turn.AllowedHere("browser:" + site);
    }

    private static string Site(Uri page)
    {
        var host = page.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>
    /// Keeps what a page that isn't allowed yet shows out of what the model reads:
    /// the snapshot is cut off and a note says which site it was on.
    /// </summary>
    private JsonElement Hide(Turn turn, JsonElement result)
    {
        // Joins the text items of the result. A result without a content array yields "", and then
        // no Page URL is found.
        var text = result.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Array
            ? string.Join("\n", c.EnumerateArray().Where(x => Str(x, "type") == "text").Select(x => Str(x, "text")))
            : "";
        var m = Regex.Match(text, @"Page URL: (\S+)");
        // A result is returned unchanged when it has no Page URL line, when that address is not
        // http or https, or when its site is allowed.
        if (!m.Success || !Uri.TryCreate(m.Groups[1].Value, UriKind.Absolute, out var page)
            || page.Scheme is not ("http" or "https") || Allowed(turn, Site(page)))
            return result;

        // Keeps only the text before the first "### Snapshot" marker and adds a note naming the
        // site. Any items in the result that are not text are dropped.
        var kept = text.Split("### Snapshot")[0].TrimEnd()
            + "\n\n(The page is now on " + Site(page) + ", which " + turn.Person
            + " hasn't allowed yet, so what it shows was left out. Reading it will ask "
            + turn.Person + " first.)";
        return JsonSerializer.SerializeToElement(new { content = new[] { new { type = "text", text = kept } } });
    }

    // ----------------------------------------------------------------- the tool's own protocol

    /// <summary>Where the browser is now (<c>about:blank</c> until it goes somewhere).</summary>
    private async Task<string> HereAsync()
    {
        // Asks the child itself for its tab list. It goes through CallAsync, so it waits its turn
        // behind any request in progress.
        var list = await CallAsync("tools/call", new JsonObject
        {
            ["name"] = "browser_tabs",
            ["arguments"] = new JsonObject { ["action"] = "list" },
        });
        var text = list.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Array
            ? string.Join("\n", c.EnumerateArray().Select(x => Str(x, "text"))) : "";
        var m = Regex.Match(text, @"\(current\)[^\n]*\]\(([^)\s]+)\)\s*$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : "about:blank";
    }

    /// <summary>
    /// Sends one request and returns its result element. It throws AgentException on a timeout, on
    /// an error reply or when the reader ends, and Send can also throw if the process has exited.
    /// </summary>
    private async Task<JsonElement> CallAsync(string method, JsonObject parameters)
    {
        await _one.WaitAsync();
        try
        {
            var id = ++_nextId;
            // Completing asynchronously keeps the caller's continuation off the reader loop's
            // thread, so reading goes on while the caller works.
            var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_waiting) _waiting[id] = answer;
            await Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });

            // Waits at most 3 minutes for the reply. The entry is removed either way, so a reply
            // that arrives late finds nothing to complete.
            var first = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromMinutes(3)));
            lock (_waiting) _waiting.Remove(id);
            if (first != answer.Task)
                throw new AgentException("the browser tool took over 3 minutes.");

            var reply = await answer.Task;
            // A JSON-RPC error reply becomes an exception carrying its message, or a generic text
            // when no message is given.
            if (reply.TryGetProperty("error", out var e))
                throw new AgentException(Str(e, "message") ?? "it reported an error.");
            return reply.GetProperty("result");
        }
        finally { _one.Release(); }
    }

    private Task NotifyAsync(string method) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method });

    private async Task Send(JsonObject message)
    {
        // Checked before writing, so a stopped child gives a clear message.
        if (_playwright.HasExited) throw new AgentException("the browser tool has stopped.");
        // The reader answers the tool's own requests while a call may be writing: one line at a time.
        await _writing.WaitAsync();
        try
        {
            // Each message is written on one line and flushed, because the child reads
            // newline-delimited JSON.
            await _playwright.StandardInput.WriteLineAsync(message.ToJsonString());
            await _playwright.StandardInput.FlushAsync();
        }
        finally { _writing.Release(); }
    }

    /// <summary>
    /// Runs until standard output ends. Lines that are not JSON are skipped, and notifications from
    /// the child, which have a method but no id, are ignored.
    /// </summary>
    private async Task ReadAsync()
    {
        try
        {
            while (await _playwright.StandardOutput.ReadLineAsync() is { } line)
            {
                JsonElement m;
                try { m = JsonSerializer.Deserialize<JsonElement>(line); } catch (JsonException) { continue; }
                // A message with a numeric id and no method is a reply. It completes the matching
                // waiting call, and a reply nobody is waiting for is dropped.
                if (m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                    && !m.TryGetProperty("method", out _))
                {
                    TaskCompletionSource<JsonElement>? waiting;
                    // Only the lookup happens under the lock; the result is set outside it.
                    lock (_waiting) _waiting.TryGetValue(id.GetInt32(), out waiting);
                    waiting?.TrySetResult(m.Clone());
                }
                else if (m.TryGetProperty("id", out var serverId) && m.TryGetProperty("method", out _))
                    // Asking us something, which isn't offered; answer rather than leave it waiting.
                    await Send(new JsonObject
                    {
                        ["jsonrpc"] = "2.0", ["id"] = JsonNode.Parse(serverId.GetRawText()),
                        ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Not supported." },
                    });
            }
        }
        catch (Exception) { /* it has ended */ }
        // Nothing more will be answered, so calls still waiting fail now rather than after 3 minutes.
        lock (_waiting)
            foreach (var waiting in _waiting.Values) waiting.TrySetException(new AgentException("the browser tool has stopped."));
    }

    // ----------------------------------------------------------------- small things

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// For example, Short("abcdef", 3) gives "abc…", and Short(null, 3) gives "".
    /// </summary>
    private static string Short(string? text, int max) =>
        text is null ? "" : text.Length <= max ? text : text[..max] + "…";

    /// <summary>
    /// Returns the first node.exe found in a PATH folder, with quotes around the folder removed.
    /// Otherwise it returns the standard Program Files location if that file exists, or null.
    /// </summary>
    private static string? Node()
    {
        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(d => Path.Combine(d.Trim('"'), "node.exe")).FirstOrDefault(File.Exists);
        var standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
        return onPath ?? (File.Exists(standard) ? standard : null);
    }
}
