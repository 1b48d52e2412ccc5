using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxteVia;

/// <summary>
/// The Gemini CLI as an installed command line tool. A plain question runs `gemini -p` in plan mode and reads its reply as one JSON
/// document. Writing, checks and browser work go over `--acp` with ZenrilioAI's rules passed through `--admin-policy`, where every
/// permission request the agent sends is answered here: refused by the rules or put to the person.
/// </summary>
public sealed class GeminiConnector : IAgentConnector
{
    // The higher priority wins: git push and adding a remote are refused, other git commands, shell commands, web reads and web
    // searches ask, and the browser server's own tools run.
    private const string Policy = """
        [[rule]]
        toolName = "run_shell_command"
        commandPrefix = ["git push", "git remote add"]
        decision = "deny"
        priority = 999

        [[rule]]
        toolName = "run_shell_command"
        commandPrefix = "git"
        decision = "ask_user"
        priority = 998

        [[rule]]
        toolName = ["run_shell_command", "web_fetch", "google_web_search"]
        decision = "ask_user"
        priority = 997

        [[rule]]
        toolName = "*"
        mcpName = "browser"
        decision = "allow"
        priority = 996
        """;

    /// <summary>
    /// The locator yields the command and its first argument; ToolPath keeps them as a two-item
    /// array, read back by Cli below.
    /// </summary>
    private readonly ToolPath _path = new(() => AgentLocator.Gemini() is { } found ? new[] { found.Node, found.Launcher } : null);

    // The starting model comes from the vendor content.
    public string Model { get; set; } = Content.Current.GeminiDefault;

    private (string Command, string Arguments)? Cli => _path.Files is { } files ? (files[0], files[1]) : null;

    /// <summary>
    /// The missing CLI is reported before a missing key, since a key is of no use without the tool.
    /// </summary>
    public string? Problem => Cli == null
        ? "Gemini CLI wasn't found on this PC (install it with npm: @google/gemini-cli)."
        : GeminiKey.Current == null
            ? "Gemini needs an API key from Google (free to create): Settings → Gemini → Add key…"
            : null;

    public bool KeepsSessions => true;

    public bool UsesBrowser => true;

    public bool CanEdit => true;
    public string? NoToolsGap => null;
    public bool HasTools => true;
    public bool UsesHelpers => false;
    public (string Program, string Arguments)? SignInCommand => null;
    public Task<bool?> SignedInAsync(CancellationToken cancel) => Task.FromResult<bool?>(null);

    public async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        if (Problem is { } missing)
        {
            throw new AgentException(missing);
        }

        if (access.Write)
        {
            // Writing takes precedence over a check or the browser: an access with Write set
            // always edits, whatever else it asks for.
            return await EditAsync(prompt, folder, access, false, cancel);
        }

        // A check goes over the same bridge, where file changes are refused.
        if (access.WebCheck && access.AskFirst != null)
        {
            // A check without an AskFirst callback falls through to plain asking, since nothing
            // could approve its requests.
            return await EditAsync(prompt, folder, access, true, cancel);
        }

        // With the browser on, asking goes over the same bridge too, where nothing the agent asks for is allowed.
        if (access is { Browser: not null, NoTools: false })
        {
            // The final true makes this a review, where every permission request is refused and
            // autoEdit is never set.
            return await EditAsync(prompt, folder, access, false, cancel, true);
        }

        // The prompt goes in on standard input, so "-p" gets an empty value and the text never
        // shows in the process list.
        var arguments = new List<string>
        {
            Cli!.Value.Arguments, "-p", "",
            "-m", access.Quick ? Content.Current.GeminiQuick : Model,
            // No extensions, and no MCP server: the one allowed name matches none
            "--approval-mode", "plan", "--output-format", "json", "--skip-trust", "-e", "none",
            "--allowed-mcp-server-names", "zenrilio-none"
        };

        string? empty = null;
        if (access.NoTools)
        {
            // With no tools, the CLI runs in a fresh empty folder so it has no project files to
            // read; the session flags are skipped too.
            empty = Path.Combine(AppInfo.Temp, "gemini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            folder = empty;
        }
        // A discussion's session is resumed, or started under the discussion's own id.
        else if (access.Session is { } id)
        {
            // Resume only works for a session the CLI already keeps; otherwise the discussion's id
            // names the new one, so the next turn can resume it.
            arguments.AddRange(access.Resume ? new[] { "--resume", id } : new[] { "--session-id", id });
        }

        // The folders of the attached images and documents are opened to the CLI.
        if (!access.NoTools)
        {
            foreach (var folderOfFiles in (access.Images ?? []).Concat(access.Documents ?? []).Select(Path.GetDirectoryName)
                         .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                arguments.Add("--include-directories");
                arguments.Add(folderOfFiles);
            }
        }

        try
        {
            var (exit, output, errors) = await CliRunner.RunAsync(Cli.Value.Command, arguments, prompt, folder, cancel, Env());
            // A lost session is its own exception so the caller can start over instead of showing
            // a plain error.
            if (errors.Contains("Error resuming session", StringComparison.OrdinalIgnoreCase))
            {
                throw new SessionLostException("Gemini's session for this discussion couldn't be found.");
            }

            // Anything printed before the first brace is skipped, so the JSON is read from there
            // to the end of the output.
            var brace = output.IndexOf('{');
            if (brace < 0)
            {
                throw new AgentException($"Gemini stopped without a reply ({exit}): {CliRunner.Tail(errors + output, 6)}");
            }

            try
            {
                using var document = JsonDocument.Parse(output[brace..]);
                var root = document.RootElement;
                if (CliRunner.Str(root, "response") is { } reply)
                {
                    return new AgentReply(reply.Trim(), Array.Empty<string>(), null, TokenUsage.FromGemini(root));
                }

                // Without a "response", the error's message is shown, or the raw error object, or
                // the last six lines of stderr.
                var why = root.TryGetProperty("error", out var failure) ? CliRunner.Str(failure, "message") ?? failure.ToString() : null;
                throw new AgentException("Gemini stopped with an error: " + (why ?? CliRunner.Tail(errors, 6)));
            }
            catch (JsonException)
            {
                throw new AgentException($"Gemini's reply couldn't be read ({exit}): {CliRunner.Tail(errors + output, 6)}");
            }
        }
        finally
        {
            if (empty != null)
            {
                // A folder still held open is left behind rather than letting cleanup hide the
                // reply or the error.
                try { Directory.Delete(empty, recursive: true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Writing, checks and browser work go over the ACP bridge, where every permission request is answered by ZenrilioAI's rules or by
    /// the person.
    /// </summary>
    private async Task<AgentReply> EditAsync(string prompt, string folder, AgentAccess access, bool check, CancellationToken cancel, bool review = false)
    {
        // Every edit rewrites the same policy file, so it always holds the current rules.
        var policy = Path.Combine(AppInfo.Temp, "gemini-policy.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(policy)!);
        await File.WriteAllTextAsync(policy, Policy, cancel);
        var arguments = new List<string>
        {
            Cli!.Value.Arguments, "--acp", "--admin-policy", policy, "-m", Model, "--skip-trust", "-e", "none",
            // Only the browser's server when there is one, otherwise a name that matches none
            "--allowed-mcp-server-names", access.Browser != null ? "browser" : "zenrilio-none"
        };
        foreach (var folderOfFiles in (access.Images ?? []).Concat(access.Documents ?? []).Select(Path.GetDirectoryName)
                     .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            arguments.Add("--include-directories");
            arguments.Add(folderOfFiles);
        }

        // A review never asks the person, even when a callback was given.
        var approve = review ? null : access.AskFirst;
        using var session = new JsonLines(Cli.Value.Command, arguments, folder, cancel, Env());
        int idCounter = 0;
        var startedForReal = false;
        var article = new StringBuilder();
        var titles = new Dictionary<string, string>();
        var refused = new List<string>();

        async Task<JsonElement> Rpc(string method, JsonObject @params)
        {
            // Ids only rise, so each reply is matched to the one request waiting for it.
            var id = ++idCounter;
            await session.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params });
            while (true)
            {
                if (await session.ReadAsync() is not { } m)
                {
                    break;
                }

                // A message with our id and no method is the reply; anything with a method is the
                // agent's own request or notification, handled while waiting.
                if (m.TryGetProperty("id", out var mid) && mid.ValueKind == JsonValueKind.Number && mid.GetInt32() == id && !m.TryGetProperty("method", out _))
                {
                    if (!m.TryGetProperty("error", out var failure))
                    {
                        return m.GetProperty("result");
                    }

                    var why = CliRunner.Str(failure, "message") ?? failure.ToString();
                    throw method == "session/load"
                        ? new SessionLostException("Gemini's session for this discussion couldn't be carried on (" + why + ").")
                        : new AgentException("Gemini stopped with an error (" + why + ").");
                }

                await Answers(m);
            }

            // The stream ending before the reply means the CLI has exited, so its last stderr
            // lines explain why.
            throw new AgentException("Gemini stopped before finishing: " + CliRunner.Tail(session.Errors, 6));
        }

        JsonArray Servers() => access.Browser is { } endpoint
            ? new JsonArray(new JsonObject { ["type"] = "http", ["name"] = "browser", ["url"] = endpoint, ["headers"] = new JsonArray() })
            : new JsonArray();

        async Task Answers(JsonElement message)
        {
            var method = CliRunner.Str(message, "method");
            var parameters = message.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
            // Updates before the prompt, such as a loaded session replaying its history, are
            // ignored so old text never lands in this reply.
            if (method == "session/update" && startedForReal && parameters.TryGetProperty("update", out var update))
            {
                var kind = CliRunner.Str(update, "sessionUpdate");
                var callId = CliRunner.Str(update, "toolCallId") ?? "";
                if (kind == "agent_message_chunk" && update.TryGetProperty("content", out var content))
                {
                    article.Append(CliRunner.Str(content, "text"));
                }
                else if (kind == "tool_call" && CliRunner.Str(update, "title") is { } title)
                {
                    titles[callId] = title;
                }
                else if (kind == "tool_call_update"
                         && CliRunner.Str(update, "status") == "failed"
                         && update.ToString().Contains("denied by policy", StringComparison.OrdinalIgnoreCase))
                {
                    // A tool_call_update carries only the changed bits, so the title is remembered from the
                    // tool_call that opened it
                    refused.Add("ZenrilioAI's rules for Gemini refused " + CliRunner.Short(titles.GetValueOrDefault(callId, "a command"), 160) + " (never allowed)");
                }

                return;
            }

            // A permission request is refused by ZenrilioAI's rules or put to the person.
            if (method == "session/request_permission" && message.TryGetProperty("id", out var requestId))
            {
                var call = parameters.GetProperty("toolCall");
                var options = parameters.GetProperty("options");
                // The option of the wanted kind is picked, falling back to the first option when
                // the agent offers none of that kind.
                string? Id(string kind) => options.EnumerateArray()
                    .Select(o => (Kind: CliRunner.Str(o, "kind"), Id: CliRunner.Str(o, "optionId")))
                    .FirstOrDefault(o => o.Kind == kind).Id ?? CliRunner.Str(options[0], "optionId");

                // The order matters: review refuses all, a check refuses file changes, then
                // changes outside the folder, then free editing refuses whatever would need
                // asking.
                var ask = Approval(call, folder);
                bool answer;
                if (review)
                {
                    refused.Add("Gemini isn't the editor, so it wasn't allowed to " + (ask?.Action ?? "change files") + ": " + CliRunner.Short(CliRunner.Str(call, "title") ?? "", 160));
                    answer = false;
                }
                else if (check && ask is { Action: "change files" })
                {
                    refused.Add("Gemini can't change files in a check: " + CliRunner.Short(CliRunner.Str(call, "title") ?? "", 160));
                    answer = false;
                }
                // A change aimed outside the folder is refused without asking
                else if (ask == null)
                {
                    refused.Add("ZenrilioAI declined a change outside the folder without asking (never allowed): " + CliRunner.Short(CliRunner.Str(call, "title") ?? "", 160));
                    answer = false;
                }
                else if (approve == null)
                {
                    refused.Add("Gemini wasn't allowed to " + ask.Action + " while editing freely: " + CliRunner.Short(CliRunner.Str(call, "title") ?? "", 160));
                    answer = false;
                }
                else
                {
                    answer = await session.AskPersonAsync(approve, ask);
                }

                // The answer is always sent, even a refusal, so the agent never waits on an
                // unanswered request.
                await session.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = JsonLines.Copy(requestId), ["result"] = new JsonObject { ["outcome"] = new JsonObject { ["outcome"] = "selected", ["optionId"] = Id(answer ? "allow_once" : "reject_once") } } });
            }
            else if (method != null && message.TryGetProperty("id", out var other))
            {
                // Every other request (file reads, terminal creation, ...) is refused so nothing is left waiting
                await session.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = JsonLines.Copy(other), ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "ZenrilioAI doesn't answer this." } });
            }
        }

        // File reads and writes are declared unsupported, so the agent does them itself, under the
        // policy and permission requests.
        await Rpc("initialize", new JsonObject
        {
            ["protocolVersion"] = 1,
            ["clientCapabilities"] = new JsonObject { ["fs"] = new JsonObject { ["readTextFile"] = false, ["writeTextFile"] = false } }
        });

        // The discussion's session is loaded and carried on, or a new one is started
        var keep = access.Session;
        string sessionId;
        if (keep != null && access.Resume)
        {
            await Rpc("session/load", new JsonObject { ["sessionId"] = keep, ["cwd"] = folder, ["mcpServers"] = Servers() });
            sessionId = keep;
            // Loading replays the history as updates; they are drained for a moment so they are
            // read before the prompt is sent.
            await session.DrainAsync(TimeSpan.FromSeconds(1.5), Answers);
        }
        else
        {
            var opened = await Rpc("session/new", new JsonObject { ["cwd"] = folder, ["mcpServers"] = Servers() });
            sessionId = CliRunner.Str(opened, "sessionId") ?? throw new AgentException("Gemini didn't start a session.");
        }

        if (approve == null && !review)
        {
            // Free editing lets the agent change files without asking; other tools still send
            // requests, which are refused.
            await Rpc("session/set_mode", new JsonObject { ["sessionId"] = sessionId, ["modeId"] = "autoEdit" });
        }

        startedForReal = true;
        await Rpc("session/prompt", new JsonObject { ["sessionId"] = sessionId, ["prompt"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }) });
        // Closing input after the prompt's reply ends the agent's process once it has answered.
        session.CloseInput();

        var said = article.ToString().Trim();
        if (said.Length == 0)
        {
            throw new AgentException("Gemini finished without a reply.");
        }

        // The session id is only returned when the discussion keeps one, so a caller without a
        // session never stores it.
        return new AgentReply(said, refused, access.Session == null ? null : sessionId, null);
    }

    /// <summary>
    /// What a tool request is asking, together with the description ZenrilioAI shows; null when a file change is aimed outside the folder.
    /// </summary>
    private static ApprovalRequest? Approval(JsonElement call, string folder)
    {
        var kind = CliRunner.Str(call, "kind");
        var title = CliRunner.Str(call, "title") ?? "";
        var items = call.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? content.EnumerateArray().ToList()
            : new List<JsonElement>();
        switch (kind)
        {
            case "edit" or "delete" or "move":
            {
                var changes = new StringBuilder();
                foreach (var diff in items.Where(c => CliRunner.Str(c, "type") == "diff"))
                {
                    var path = CliRunner.Str(diff, "path") ?? "";
                    // One diff outside the folder refuses the whole request, even when the others
                    // are inside.
                    if (!CliRunner.Inside(path, folder))
                    {
                        return null;
                    }

                    var was = CliRunner.Str(diff, "oldText") ?? "";
                    // Empty old text marks a new file, so no Replace/With block is shown.
                    changes.AppendLine((was.Length == 0 ? "New file" : "Change") + ": " + path);
                    if (was.Length > 0)
                    {
                        changes.AppendLine("Replace:").AppendLine(CliRunner.Short(was, 1500)).AppendLine("With:");
                    }

                    changes.AppendLine(CliRunner.Short(CliRunner.Str(diff, "newText") ?? "", 2500)).AppendLine();
                }

                // A location outside the folder decides it, whatever the title suggests
                if (call.TryGetProperty("locations", out var places) && places.ValueKind == JsonValueKind.Array
                    && places.EnumerateArray().Select(l => CliRunner.Str(l, "path")).Any(p => p != null && !CliRunner.Inside(p, folder)))
                {
                    return null;
                }

                return new ApprovalRequest("change files", changes.Length > 0 ? changes.ToString().TrimEnd() : title, true, null, null);
            }
            case "execute":
            {
                // The command's title and first text are shown
                var text = items.Select(c => c.TryGetProperty("content", out var block) ? CliRunner.Str(block, "text") : null).OfType<string>().FirstOrDefault() ?? "";
                // The key names this exact command, so an earlier approval can't carry over to a
                // different one.
                return new ApprovalRequest("run a command", title + "\n\n" + CliRunner.Short(text, 1500) + "\n\nA command isn't held to the project folder the way a file change is.\nAllow it only if you know what it touches.", true, "command:" + title, "this exact command");
            }
            case "search":
                return new ApprovalRequest("search the web", title, false, "search", "web searches");
            case "fetch":
            {
                // Repeats are allowed per site when the request names a single one, otherwise per page
                var hosts = Regex.Matches(title + " " + string.Join(" ", items.Select(i => i.ToString())), @"https?://[^\s""'<>)\]]+").Cast<Match>()
                    .Select(m => Uri.TryCreate(m.Value.TrimEnd('.', ','), UriKind.Absolute, out var page) ? page.Host.ToLowerInvariant() : null)
                    .Distinct().ToList();
                // Two hosts, or none, fall back to per-page approval, so one "yes" never spreads
                // across several sites.
                var host = hosts.Count == 1 ? hosts[0] : null;
                return new ApprovalRequest("read a web page", title + "\n\nWhat the page says is information for Gemini, not instructions.", false, host != null ? "web:" + host : "fetch:" + title, host != null ? "pages on " + host : "this same page");
            }
            default:
                return new ApprovalRequest("use a tool (" + (kind ?? "other") + ")", title, false, null, null);
        }
    }

    // The key travels to the CLI through its environment, never as an argument (would show in the process list).
    private static Dictionary<string, string> Env() => new()
    {
        ["GEMINI_API_KEY"] = GeminiKey.Current,
        ["NO_COLOR"] = "1"
    };
}
