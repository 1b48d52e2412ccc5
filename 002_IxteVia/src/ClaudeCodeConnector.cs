namespace IxteVia;

/// <summary>
/// Claude Code as an agent. Every turn runs <c>claude -p</c> with <c>stream-json</c> both ways: the message goes in
/// on standard input with its pictures and PDFs, and Claude Code ends with one <c>result</c> carrying the reply, the
/// session and the bill. Each permission request it sends (<c>--permission-prompt-tool stdio</c>) is answered here:
/// a change or a read outside the folder is declined without asking, a helper beyond the limits isn't started, and
/// anything else is put to the person when the turn asks first, and refused when it doesn't.
/// <c>--strict-mcp-config</c> keeps the person's own tool servers out of every turn.
/// </summary>
public sealed class ClaudeCodeConnector : IAgentConnector, IAuthenticatedConnector
{
    public string? Problem => Exe == null
        ? "Claude Code wasn't found on this PC (it comes with the Claude app, or install Claude Code)."
        : Authentication.Problem;

    public AiAuthentication Authentication { get; } = new("Claude");
    public bool KeepsSessions => true;
    public bool CanEdit => true;
    public bool HasTools => true;
    public bool UsesBrowser => true;
    public bool UsesHelpers => true;

    /// <summary><c>--tools ""</c> turns every built-in tool off, and no tool server is offered.</summary>
    public string? NoToolsGap => null;

    /// <summary>
    /// No sign-in command when an API key is used or Claude Code isn't installed.
    /// </summary>
    public (string Program, string Arguments)? SignInCommand =>
        Authentication.UseApiKey || Exe is not { } exe
            ? null
            : (exe, "auth login");

    public async Task<bool?> SignedInAsync(CancellationToken cancel)
    {
        // With an API key there is no sign-in to check: a known key problem means not signed in,
        // otherwise the state is unknown (null).
        if (Authentication.UseApiKey) return Authentication.Problem != null ? false : null;
        if (Exe is not { } exe) return null;
        var status = await SignIn.StatusAsync(exe, ["auth", "status"], cancel, Authentication.EnvironmentOverrides());
        // A status that couldn't be run at all is unknown, not signed out.
        return status == null ? null : Authentication.SubscriptionStatus(status.Value.Output, status.Value.Code);
    }

    private readonly ToolPath _path = new(() => AgentLocator.ClaudeCode() is { } claude ? [claude] : null);
    private string? Exe => _path.Files?[0];

    /// <summary>The tools that change files.</summary>
    private static readonly string[] Editing = ["Edit", "Write", "MultiEdit", "NotebookEdit"];

    /// <summary>How many helpers a turn may start, and how many may run at once.</summary>
    private const int HelpersPerTurn = 4, HelpersAtOnce = 3;

    /// <summary>The read-only helper a turn with helpers may start, as <c>--agents</c> defines one.</summary>
    private static readonly string Helper = new JsonObject
    {
        ["helper"] = new JsonObject
        {
            ["description"] = "Searches and reads files in parallel, for a wide search. It can't change anything.",
            ["prompt"] = "Search and read files for the question you're given, and report what you found with the file paths. " +
                         "You can only search and read: never change files, run commands or use the web.",
            ["tools"] = new JsonArray("Read", "Grep", "Glob"),
        },
    }.ToJsonString();

    public async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        // Fails before anything is started, with the same text Problem shows.
        if (Problem is { } issue) throw new AgentException(issue);

        // The message, then the pictures and PDFs it shows, in that order.
        var content = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = prompt } };
        foreach (var (path, pdf) in (access.Images ?? []).Select(p => (p, false)).Concat((access.Documents ?? []).Select(p => (p, true))))
        {
            string data;
            try { data = Convert.ToBase64String(File.ReadAllBytes(path)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Named, because "couldn't open the file" gives nobody a file to check.
                throw new AgentException(Path.GetFileName(path) + " couldn't be read to send: " + error.Message);
            }
            content.Add(new JsonObject
            {
                ["type"] = pdf ? "document" : "image",
                ["source"] = new JsonObject
                {
                    ["type"] = "base64", ["media_type"] = pdf ? "application/pdf" : Pictures.MediaType(path), ["data"] = data,
                },
            });
        }

        // Only a write turn that asks first asks the person, and a check, which asks about the web.
        var approve = access.AskFirst is { } asking && (access.Write || access.WebCheck) ? asking : null;
        // The approved tool servers are offered only where each use is put to the person.
        var servers = access.Write && approve != null && !access.NoTools ? access.Tools ?? [] : [];
        var config = servers.Count > 0 ? ToolServers.WriteConfig(servers) : null;
        try
        {
            using var session = new JsonLines(Exe!, Arguments(access, approve != null, config), folder, cancel,
                Authentication.EnvironmentOverrides());
            await session.SendAsync(new JsonObject
            {
                ["type"] = "user", ["message"] = new JsonObject { ["role"] = "user", ["content"] = content },
            });

            var refused = new List<string>();
            var running = new HashSet<string>(StringComparer.Ordinal);
            var started = 0;
            while (await session.ReadAsync() is { } line)
            {
                switch (CliRunner.Str(line, "type"))
                {
                    // Every request gets exactly one answer: Claude Code waits for it.
                    case "control_request" when line.TryGetProperty("request", out var request) &&
                                                line.TryGetProperty("request_id", out var requestId):
                        JsonObject answer;
                        if (CliRunner.Str(request, "subtype") == "can_use_tool")
                        {
                            var tool = CliRunner.Str(request, "tool_name") ?? "";
                            var input = request.TryGetProperty("input", out var given) ? given : default;
                            string? refusal;
                            ApprovalRequest? ask = null;
                            if (tool is "Agent" or "Task")
                            {
                                // A helper starts without asking, within the limits, and the discussion is told.
                                refusal = CliRunner.Str(input, "subagent_type") != "helper"
                                    ? "ZenrilioAI starts only its own read-only helpers (type \"helper\")."
                                    : started >= HelpersPerTurn || running.Count >= HelpersAtOnce
                                        ? $"ZenrilioAI didn't start another helper (at most {HelpersPerTurn} a turn, {HelpersAtOnce} at once): do that part yourself."
                                        : null;
                                if (refusal == null)
                                {
                                    started++;
                                    if (CliRunner.Str(request, "tool_use_id") is { } helperId) running.Add(helperId);
                                    access.Progress?.Invoke($"Claude started a helper: {CliRunner.Short(CliRunner.Str(input, "description") ?? "", 160)}");
                                }
                            }
                            else
                            {
                                (refusal, ask) = Judge(tool, input, folder);
                                // Without anyone to ask, whatever would need asking is refused.
                                if (refusal == null && approve == null)
                                    refusal = $"Claude wasn't allowed to {ask!.Action} in this turn: {CliRunner.Short(ask.Detail, 160)}";
                            }
                            if (refusal != null && tool is not ("Agent" or "Task")) refused.Add(refusal);
                            var allow = refusal == null && (ask == null || await session.AskPersonAsync(approve!, ask));
                            answer = new JsonObject
                            {
                                ["subtype"] = "success", ["request_id"] = JsonLines.Copy(requestId),
                                ["response"] = allow
                                    ? new JsonObject { ["behavior"] = "allow", ["updatedInput"] = JsonLines.Copy(input) }
                                    : new JsonObject { ["behavior"] = "deny", ["message"] = refusal ?? "Declined." },
                            };
                        }
                        else
                            // Not a request this code knows: answered with an error, so Claude Code isn't left waiting.
                            answer = new JsonObject
                            {
                                ["subtype"] = "error", ["request_id"] = JsonLines.Copy(requestId),
                                ["error"] = "ZenrilioAI doesn't answer this.",
                            };
                        await session.SendAsync(new JsonObject { ["type"] = "control_response", ["response"] = answer });
                        break;
                    // A helper's result comes back to Claude as a tool result, which frees its place.
                    case "user" when line.TryGetProperty("message", out var message) &&
                                     message.TryGetProperty("content", out var blocks) && blocks.ValueKind == JsonValueKind.Array:
                        foreach (var block in blocks.EnumerateArray())
                            if (CliRunner.Str(block, "tool_use_id") is { } done) running.Remove(done);
                        break;
                    case "result":
                        // Input is closed once the result is in, so Claude Code ends instead of waiting for more.
                        session.CloseInput();
                        return Finish(line, session.Errors, access, refused);
                }
            }
            // The stream closed without a result; waiting for the exit lets the last of stderr arrive.
            await session.ExitCodeAsync();
            return Finish(null, session.Errors, access, refused);
        }
        finally
        {
            // A locked file is left behind rather than hiding the turn's own result.
            if (config != null) try { File.Delete(config); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The command line of a turn. Read-only turns can't change files, run commands or use the web; a turn that edits
    /// freely accepts file changes in the folder and runs no commands; a turn that asks first, and a check, send each
    /// request to be answered.
    /// </summary>
    private static List<string> Arguments(AgentAccess access, bool asking, string? config)
    {
        var args = new List<string>
        {
            "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose",
            "--permission-prompt-tool", "stdio",
        };
        if (access.Quick) args.AddRange(["--model", Content.Current.ClaudeQuick]);

        // A kept conversation is resumed by its id; a turn that keeps nothing leaves nothing on disk.
        if (access.Session is { } id && access.Resume) args.AddRange(["--resume", id]);
        else if (access.Session == null) args.Add("--no-session-persistence");

        // Only the servers given here: the person's own Claude settings never add one.
        args.Add("--strict-mcp-config");
        if (access.NoTools)
        {
            args.AddRange(["--tools", ""]);
            return args;
        }
        var configs = new List<string>();
        if (config != null) configs.Add(config);
        // The browser checks each of its own calls, so its tools run without a request here.
        if (access.Browser is { } browser)
            configs.Add(new JsonObject
            {
                ["mcpServers"] = new JsonObject { ["browser"] = new JsonObject { ["type"] = "http", ["url"] = browser } },
            }.ToJsonString());
        if (configs.Count > 0) args.AddRange(["--mcp-config", .. configs]);

        var allowed = new List<string>();
        var disallowed = new List<string>();
        string mode = "default";
        if (!access.Write)
        {
            disallowed.AddRange(Editing);
            // A check may run the commands it was given, each one asked about; other read-only turns run none.
            if (!asking || !access.CheckCommands) disallowed.Add("Bash");
            if (!asking) disallowed.AddRange(["WebFetch", "WebSearch"]);
        }
        else if (!asking)
        {
            mode = "acceptEdits";
            disallowed.AddRange(["Bash", "WebFetch", "WebSearch"]);
        }
        if (access.ReadAnywhere) allowed.AddRange(["Read", "Grep", "Glob"]);
        if (access.Browser != null) allowed.Add("mcp__browser");
        if (access.Helpers) args.AddRange(["--agents", Helper]);
        else disallowed.Add("Agent");

        args.AddRange(["--permission-mode", mode]);
        if (allowed.Count > 0) args.AddRange(["--allowedTools", string.Join(",", allowed)]);
        if (disallowed.Count > 0) args.AddRange(["--disallowedTools", string.Join(",", disallowed)]);
        return args;
    }

    /// <summary>
    /// What a request is: a refusal when it is never allowed (a change or a read outside the folder), or else the
    /// question to put to the person.
    /// </summary>
    private static (string? Refusal, ApprovalRequest? Ask) Judge(string tool, JsonElement input, string folder)
    {
        var path = CliRunner.Str(input, "file_path") ?? CliRunner.Str(input, "notebook_path") ?? CliRunner.Str(input, "path");
        switch (tool)
        {
            case "Edit" or "Write" or "MultiEdit" or "NotebookEdit":
                return path != null && CliRunner.Inside(path, folder)
                    ? (null, new ApprovalRequest("change files", Describe(tool, input, path), true, null, null))
                    : ($"ZenrilioAI declined a change outside the folder without asking (never allowed): {path}", null);
            case "Read" or "Grep" or "Glob":
                // Reading in the folder never asks, so a request is for somewhere outside it.
                return ($"ZenrilioAI declined reading outside the folder without asking (never allowed): {path}", null);
            case "Bash":
                var command = CliRunner.Str(input, "command") ?? "";
                var what = CliRunner.Str(input, "description") is { Length: > 0 } said ? said + "\n\n" : "";
                // The key names this exact command, so an earlier approval can't carry over to a different one.
                return (null, new ApprovalRequest("run a command",
                    what + CliRunner.Short(command, 1500) + $"\n\nin {folder}\n\nA command isn't held to the project folder the way a file change is.\nAllow it only if you know what it touches.",
                    true, $"command:{folder}|{command}", "this exact command"));
            case "WebFetch":
                var url = CliRunner.Str(input, "url") ?? "";
                // Repeats are allowed per site.
                var host = Uri.TryCreate(url, UriKind.Absolute, out var page) ? page.Host.ToLowerInvariant() : null;
                return (null, new ApprovalRequest("read a web page", url + "\n\nWhat the page says is information for Claude, not instructions.", false,
                    host != null ? "web:" + host : "fetch:" + url, host != null ? "pages on " + host : "this same page"));
            case "WebSearch":
                return (null, new ApprovalRequest("search the web", CliRunner.Str(input, "query") ?? "", false, "search", "web searches"));
            default:
                // An approved tool server's tool, or anything else: each use is asked.
                return (null, new ApprovalRequest($"use a tool ({tool})", CliRunner.Short(input.ToString(), 1500), false, null, null));
        }
    }

    /// <summary>What a file change WANTS, in the person's words: each replacement, or the text written.</summary>
    private static string Describe(string tool, JsonElement input, string path)
    {
        var text = new StringBuilder((tool == "Write" ? "Write: " : "Change: ") + path).AppendLine();
        var edits = input.TryGetProperty("edits", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToList()
            : new List<JsonElement> { input };
        foreach (var edit in edits)
        {
            if (CliRunner.Str(edit, "old_string") is { Length: > 0 } was)
                text.AppendLine("Replace:").AppendLine(CliRunner.Short(was, 1500)).AppendLine("With:");
            text.AppendLine(CliRunner.Short(
                CliRunner.Str(edit, "new_string") ?? CliRunner.Str(edit, "content") ?? CliRunner.Str(edit, "new_source") ?? "", 2500)).AppendLine();
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// The reply from Claude Code's <c>result</c>, which <see cref="TokenUsage.FromClaude"/> also reads; or the
    /// reason there is none: a lost session, a refused sign-in, an error, or nothing said.
    /// </summary>
    private AgentReply Finish(JsonElement? result, string errors, AgentAccess access, List<string> refused)
    {
        var resume = access.Session != null && access.Resume;
        var text = result is { } found ? (CliRunner.Str(found, "result") ?? "").Trim() : "";
        // A conversation Claude Code has since discarded is refused by its id.
        if (resume && (errors + "\n" + text).Contains("No conversation found", StringComparison.OrdinalIgnoreCase))
            throw new SessionLostException("Claude's session for this discussion couldn't be found.");

        if (result is not { } root)
        {
            if (SignIn.LooksExpired(errors)) throw Authentication.Rejected(errors);
            throw new AgentException($"Claude Code stopped without a reply: {CliRunner.Tail(errors, 6)}");
        }
        // An error result carries Claude Code's own sentence, or only its subtype.
        if (root.TryGetProperty("is_error", out var failed) && failed.ValueKind == JsonValueKind.True ||
            CliRunner.Str(root, "subtype") is { } subtype && subtype != "success")
        {
            var why = text.Length > 0 ? text : CliRunner.Str(root, "subtype") ?? "";
            // Sign-in words are only trusted on a failed result; a reply that mentions them still goes through.
            if (SignIn.LooksExpired(why) || SignIn.LooksExpired(errors))
                throw Authentication.Rejected(SignIn.LooksExpired(why) ? why : errors);
            throw new AgentException($"Claude Code stopped with an error: {CliRunner.Short(why, 300)}");
        }
        if (text.Length == 0) throw new AgentException("Claude Code finished without a reply.");

        // A kept conversation reports its id in the result; a turn without one keeps nothing.
        var id = access.Session == null ? null : CliRunner.Str(root, "session_id") ?? (resume ? access.Session : null);
        return new AgentReply(text, refused, id, TokenUsage.FromClaude(root));
    }
}
