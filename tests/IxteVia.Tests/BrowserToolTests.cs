/*
 * Sets up, once for the test class, a loopback HTTP site that serves one fixed form page and a
 * started BrowserTool, then drives the tool's JSON-RPC endpoint the way a client would. The
 * fixture logs every request the site receives in Requests, so a test can prove that a declined or
 * refused call never reached the page. Each test opens a turn whose approver records each
 * ApprovalRequest and returns the current _answer. It then checks which calls asked first, which
 * were refused outright, and what the site saw. All tests share one browser and one site, so the
 * request-log checks look for paths or queries that only one test requests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxteVia.Tests;

/// <summary>
/// The real @playwright/mcp in Debian's chromium, through stubs/browser/install.sh's launcher, and a page
/// with a form served on loopback by the test.
/// </summary>
public sealed class BrowserFixture : IAsyncLifetime
{
    private readonly HttpListener _site = new();
    private readonly string _bin = Path.Combine(Path.GetTempPath(), "ixtevia-node-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Filled by the serve loop while tests read it, hence a concurrent queue. Entries read "METHOD
    /// path?query", for example "GET /?asked".
    /// </summary>
    public readonly ConcurrentQueue<string> Requests = new();
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
    public string Page = "";
    public BrowserTool Tool = null!;

    /// <summary>
    /// Each missing prerequisite throws here with its install hint, so setup fails early instead of
    /// each test failing later.
    /// </summary>
    public async Task InitializeAsync()
    {
        // BrowserTool looks for node.exe on PATH, as on Windows.
        Directory.CreateDirectory(_bin);
        if (!File.Exists("/usr/bin/node"))
            throw new InvalidOperationException("Node.js isn't installed (/usr/bin/node).");
        Symlink("/usr/bin/node", Path.Combine(_bin, "node.exe"));
        // Prepending puts the temporary folder ahead of any other node.exe. The change is
        // process-wide and stays in place for the tests that follow.
        Environment.SetEnvironmentVariable("PATH", _bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        if (!File.Exists("/usr/bin/chromium"))
            throw new InvalidOperationException("Debian's chromium isn't installed (apt-get install chromium).");
        // The tests' own data folder gets the launcher that stubs/browser/install.sh put in place.
        var launcher = Path.Combine(AppInfo.LocalData, "browser", "node_modules", "@playwright", "mcp");
        Directory.CreateDirectory(launcher);
        // The link is made only when cli.js is absent, so a launcher that is already in place is
        // kept.
        if (!File.Exists(Path.Combine(launcher, "cli.js"))) Symlink(Repository.Stubs("browser", "cli.js"), Path.Combine(launcher, "cli.js"));
        // Problem is read after the links exist, so it sees them.
        if (BrowserTool.Problem is { } problem)
            throw new InvalidOperationException(problem + " Run stubs/browser/install.sh first.");

        // Binding to port 0 makes the OS pick a free port; it is read back and released so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in a slash, and tests append queries such as "?asked" to
        // this address.
        Page = $"http://127.0.0.1:{port}/";
        _site.Prefixes.Add(Page);
        _site.Start();
        // Not awaited: the loop runs for the fixture's lifetime and ends when DisposeAsync closes
        // the listener.
        _ = ServeAsync();

        var start = BrowserTool.StartAsync();
        // StartAsync races a 90-second delay. If the delay wins, the throw fails fixture setup,
        // but the start itself is not cancelled.
        if (await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(90))) != start)
            throw new TimeoutException("The browser tool didn't start within 90 seconds (stubs/browser/install.sh installs @playwright/mcp).");
        Tool = await start;
    }

    /// <summary>
    /// Every request, whatever its method or path, is logged and then answered with the same page.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_site.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, and returning ends the loop.
            try { ctx = await _site.GetContextAsync(); } catch (Exception) { return; }
            Requests.Enqueue(ctx.Request.HttpMethod + " " + ctx.Request.Url!.PathAndQuery);
            // The page offers a form that posts to /sent and a button that only changes
            // document.title. The click test uses these to tell a submit-like click from a plain
            // one.
            var body = Encoding.UTF8.GetBytes(
                "<html><head><title>Form</title></head><body><form method=post action=/sent>"
                + "<input name=q aria-label=Query><button type=submit>Submit</button></form>"
                + "<button onclick=\"document.title='More'\">Show more</button></body></html>");
            ctx.Response.ContentType = "text/html";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    private static void Symlink(string target, string link)
    {
        // Runs ln -s and waits, so the link exists before the next step uses it.
        using var ln = System.Diagnostics.Process.Start("ln", $"-s {target} {link}")!;
        ln.WaitForExit();
    }

    /// <summary>A <c>tools/call</c> through the bridge, as the AIs make it: its text and whether it was an error.</summary>
    public async Task<(string Text, bool Error)> CallAsync(string name, object arguments)
    {
        // The id can stay 1 because each POST carries a single request and waits for its own
        // reply.
        var json = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name, arguments } });
        using var response = await Http.PostAsync(Tool.Url, new StringContent(json, Encoding.UTF8, "application/json"));
        // A reply without "result" makes GetProperty throw, which fails the calling test.
        var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("result");
        var text = string.Join("\n", result.GetProperty("content").EnumerateArray().Select(c => c.GetProperty("text").GetString()));
        // A result without isError counts as success.
        return (text, result.TryGetProperty("isError", out var e) && e.GetBoolean());
    }

    /// <summary>
    /// Tool is disposed while the site is still up. The null check covers an InitializeAsync that
    /// threw before Tool was set. Deleting _bin removes only the link, not node itself.
    /// </summary>
    public async Task DisposeAsync()
    {
        if (Tool is not null)
            await Tool.DisposeAsync();
        _site.Close();
        Http.Dispose();
        Directory.Delete(_bin, true);
    }
}

public class BrowserToolTests(BrowserFixture browser) : IClassFixture<BrowserFixture>
{
    private readonly List<ApprovalRequest> _asked = [];
    private bool _answer;

    /// <summary>
    /// The approver records each request under a lock and returns _answer as read at call time, so
    /// a test changes the answer by setting _answer between calls. Disposing the returned value
    /// ends the turn.
    /// </summary>
    private IDisposable Turn() => browser.Tool.Begin(new BrowserTool.Turn(
        "Claude", r => { lock (_asked) _asked.Add(r); return Task.FromResult(_answer); }, _ => false, "Ann"));

    [Fact]
    public async Task ListsItsToolsAndAsksBeforeANewSite()
    {
        using var list = await browser.Http.PostAsync(browser.Tool.Url,
            new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", Encoding.UTF8, "application/json"));
        var tools = JsonDocument.Parse(await list.Content.ReadAsStringAsync()).RootElement
            .GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Contains("browser_navigate", tools);
        Assert.DoesNotContain("browser_evaluate", tools);

        using (Turn())
        {
            // With _answer false, the navigation is declined: one request is asked, and the site
            // never sees the query. This shows the approval comes before the browser moves.
            var (refused, error) = await browser.CallAsync("browser_navigate", new { url = browser.Page + "?asked" });
            Assert.True(error);
            Assert.Contains("Ann declined", refused);
            Assert.Equal("use 127.0.0.1 in the browser", Assert.Single(_asked).Action);
            Assert.DoesNotContain("GET /?asked", browser.Requests);

            _answer = true;
            // The same address is asked about again, for two asks in all, so a declined site is
            // not remembered as settled.
            var (done, failed) = await browser.CallAsync("browser_navigate", new { url = browser.Page + "?asked" });
            Assert.False(failed, done);
            Assert.Contains("Page URL: " + browser.Page + "?asked", done);
            Assert.Contains("GET /?asked", browser.Requests);
            Assert.Equal(2, _asked.Count);
        }
    }

    [Fact]
    public async Task AsksBeforeASubmitLikeClickButNotAPlainOne()
    {
        using (Turn())
        {
            _answer = true;
            await browser.CallAsync("browser_navigate", new { url = browser.Page });
            var (snapshot, _) = await browser.CallAsync("browser_snapshot", new { });
            // Pulls the ref out of a snapshot line; for button "Submit" [ref=e6] it returns "e6".
            string Ref(string button) => Regex.Match(snapshot, "button \"" + button + "\" \\[ref=(\\w+)\\]").Groups[1].Value;
            // Clearing here means only the clicks below are counted, not the approval asked during
            // navigation.
            _asked.Clear();

            var (more, moreFailed) = await browser.CallAsync("browser_click", new { element = "Show more button", target = Ref("Show more") });
            Assert.False(moreFailed, more);
            Assert.Empty(_asked);

            _answer = false;
            // The form's submit asks first; declining it keeps the POST from reaching the site.
            var (submit, submitFailed) = await browser.CallAsync("browser_click", new { element = "Submit button", target = Ref("Submit") });
            Assert.True(submitFailed);
            Assert.Contains("Ann declined", submit);
            Assert.StartsWith("click \"Submit button\"", Assert.Single(_asked).Action);
            Assert.DoesNotContain("POST /sent", browser.Requests);
        }
    }

    [Fact]
    public async Task NeverPassesOnScriptsOrUploads()
    {
        using (Turn())
        {
            _answer = true;
            await browser.CallAsync("browser_navigate", new { url = browser.Page });
            // Both calls are refused even though _answer is true. No approval is consulted, and
            // the script's fetch never reaches the site.
            var (script, scriptFailed) = await browser.CallAsync("browser_evaluate", new { function = "() => fetch('/evaluated')" });
            var (upload, uploadFailed) = await browser.CallAsync("browser_file_upload", new { paths = new[] { "/etc/hostname" } });

            Assert.True(scriptFailed && uploadFailed);
            Assert.Contains("Running scripts in the page isn't allowed", script);
            Assert.Contains("Uploading files isn't available", upload);
            Assert.DoesNotContain("GET /evaluated", browser.Requests);
        }
    }
}
