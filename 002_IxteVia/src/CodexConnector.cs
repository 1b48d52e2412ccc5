using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IxteVia;

/// <summary>
/// Codex as an agent. A plain turn runs <c>codex exec</c>, reads the final message from a file and the
/// token use from its JSON events. A write turn that must ask first runs <c>codex app-server</c> instead
/// and answers its approval requests: anything outside the folder, network access and typing into a
/// running command are declined without asking, everything else is put to the person.
/// <c>--ignore-user-config</c> keeps the person's own Codex settings out of every turn.
/// </summary>
public sealed class CodexConnector : IAgentConnector, IAuthenticatedConnector
{
    public string Problem => Exe == null
        ? "Codex wasn't found on this PC (it comes with the Codex app, or install the Codex CLI)."
        : Authentication.Problem;

    public AiAuthentication Authentication { get; } = new("Codex");
    public bool KeepsSessions => true;
    public bool CanEdit => true;
    public bool HasTools => true;
    public bool UsesBrowser => false;
    public bool UsesHelpers => false;

    /// <summary>
    /// No sign-in command when an API key is used or Codex isn't installed.
    /// </summary>
    public (string Program, string Arguments)? SignInCommand =>
        Authentication.UseApiKey || Exe is not { } exe
            ? null
            : (exe, "login");

    /// <summary>
    /// Codex's own error text, without the noise around it: the messages of its ERROR EVENTS, in order,
    /// and only the last few of them.
    /// </summary>
    public static string CodexFailure(string output)
    {
        var lines = new List<string>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // Both shapes: a freestanding {"type":"error"} and the one stapled onto a failed turn.
            if (!line.StartsWith("{\"type\":\"error\"", StringComparison.Ordinal) &&
                !line.StartsWith("{\"type\":\"turn.failed\"", StringComparison.Ordinal))
                continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                // A failed turn carries its sentence under "error"; a freestanding error under "message".
                var root = document.RootElement;
                // A "turn.failed" without an "error" object falls back to its top-level "message".
                var message = CliRunner.Str(root, "type") == "turn.failed" &&
                              root.TryGetProperty("error", out var fault)
                    ? CliRunner.Str(fault, "message") : CliRunner.Str(root, "message");
                if (!string.IsNullOrWhiteSpace(message)) lines.Add(message.Trim());
            }
            catch (JsonException) { }
        }
        // Example: five error events give only the last three, one per line. No error events give
        // an empty string.
        return string.Join("\n", lines.TakeLast(3));
    }

    public async Task<bool?> SignedInAsync(CancellationToken cancel)
    {
        // With an API key there is no sign-in to check: a known key problem means not signed in,
        // otherwise the state is unknown (null).
        if (Authentication.UseApiKey) return Authentication.Problem != null ? false : null;
        if (Exe is not { } exe) return null;
        var status = await SignIn.StatusAsync(exe, ["login", "status"], cancel, Authentication.EnvironmentOverrides());
        // A status that couldn't be run at all is unknown, not signed out.
        return status == null ? null : Authentication.SubscriptionStatus(status.Value.Output, status.Value.Code);
    }

    private readonly ToolPath _path = new(() => AgentLocator.Codex() is { } codex ? [codex] : null);
    private string? Exe => _path.Files?[0];

    public async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        // Fails before anything is started, with the same text Problem shows.
        if (Problem is { } issue) throw new AgentException(issue);
        // A write turn that must ask first runs over the app-server, where each approval can be answered.
        if (access.Write && access.AskFirst is { } approve)
            return await AskFirstAsync(
                prompt, access.Images, folder, approve, access.Session, access.Resume, cancel);

        var last = Path.Combine(Path.GetTempPath(), $"zenrilio-codex-{Guid.NewGuid():N}.txt");
        try
        {
            // New work in a saved conversation is `codex exec resume`.
            var resume = access.Session != null && access.Resume;
            var args = new List<string> { "exec" };
            if (resume) args.Add("resume");
            // Images attach -- `exec` takes them, also repeatedly.
            foreach (var image in access.Images ?? [])
                args.AddRange(["-i", image]);

            args.AddRange(Isolated());
            // A turn without tools turns off every runtime channel Codex reports, not the search tool alone.
            if (access.NoTools && !access.Write) args.AddRange(NoToolsArguments());

            args.AddRange(Authentication.CodexArguments());

            // Write access follows the role being served, never the vendor.
            var sandbox = access.Write ? "workspace-write" : "read-only";
            // A resumed exec sets the sandbox as a config override rather than with --sandbox; a
            // fresh one uses the flag.
            args.AddRange(resume
                ? ["-c", $"sandbox_mode=\"{sandbox}\""]
                : ["--sandbox", sandbox]);
            // Approvals are never asked in exec mode; a turn that must ask goes through
            // AskFirstAsync instead.
            args.AddRange(["-c", "approval_policy=\"never\""]);

            if (access.Quick) args.AddRange(["-c", "model_reasoning_effort=\"low\""]);

            // A write turn gets its own scratch folder and no network.
            if (access.Write)
                foreach (var (key, value) in WriteSandbox())
                    args.AddRange(["-c", $"{key}={Toml(value)}"]);

            // Only a fresh conversation that is not kept is ephemeral.
            args.Add("--skip-git-repo-check");
            // A conversation with a session id is kept, so only a turn without one is ephemeral.
            if (access.Session == null) args.Add("--ephemeral");

            // `resume` takes the session positionally -- no --cd.
            args.AddRange(resume ?
                ["--json", "-o", last, access.Session!, "-"] :
                ["--color", "never", "--json", "-C", folder, "-o", last, "-"]);
            var (exit, output, errors) = await CliRunner.RunAsync(Exe!, args, prompt, folder, cancel, Authentication.EnvironmentOverrides());

            // A missing file counts as an empty reply, which the checks below treat as a failure.
            var text = File.Exists(last) ? (await File.ReadAllTextAsync(last, cancel)).Trim() : "";

            // A thread Codex has since discarded answers with an error and an empty last-message file,
            // and says so on stderr.
            if (resume && text.Length == 0 && exit != 0 &&
                errors.Contains("no rollout found", StringComparison.OrdinalIgnoreCase))
                throw new SessionLostException("Codex's session for this discussion couldn't be found.");

            // An authentication refusal must reach the repair surface.
            var codexFailure = exit != 0 && text.Length == 0 ? CodexFailure(output) : "";
            // Sign-in words are only trusted when there is no reply. A successful answer that
            // mentions them still goes through.
            if (text.Length == 0 && exit != 0 &&
                (SignIn.LooksExpired(errors) || SignIn.LooksExpired(codexFailure)))
            {
                throw Authentication.Rejected(codexFailure.Length > 0 ? codexFailure : errors);
            }
            if (text.Length == 0)
                throw new AgentException(exit == 0
                    ? "Codex finished without a reply."
                    : $"Codex stopped with an error ({exit}): {CliRunner.Tail(codexFailure.Length > 0 ? codexFailure : errors, 6)}");

            // A new kept thread reports its id in the events; a resumed one keeps its own.
            string? id = access.Session == null ? null :
                resume ? access.Session :
                Regex.Match(output, "\"thread_id\":\"([^\"]+)\"") is { Success: true } match ? match.Groups[1].Value : null;

            return new AgentReply(text, Refused(output), id, TokenUsage.FromCodexExec(output));
        }
        finally
        {
            // Runs on every exit, errors included. File.Delete does nothing for a file that was
            // never written, and a locked file is left behind rather than hiding the turn's own
            // result.
            try { File.Delete(last); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A write turn over <c>codex app-server</c> that answers Codex's approval requests: a command or a
    /// change outside the folder, network access, typing into a running command and extra permissions are
    /// declined without asking; any other command or file change is put to the person.
    /// </summary>
    private async Task<AgentReply> AskFirstAsync(string prompt, IReadOnlyList<string>? images, string folder,
        Approver approve, string? keep, bool resume, CancellationToken cancel)
    {
        JsonLines? session = null;
        int next = 0;

        async Task<JsonElement> Rpc(string method, JsonObject @params)
        {
            var id = ++next;
            await session!.SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params,
            });
            // Server requests also carry an "id", so a line counts as our reply only when its
            // number matches and it has no "method". Notifications and requests that arrive while
            // we wait are skipped without being answered.
            while (await session.ReadAsync() is { } line)
            {
                if (line.TryGetProperty("id", out var got) &&
                    got.ValueKind == JsonValueKind.Number && got.GetInt32() == id &&
                    !line.TryGetProperty("method", out _))
                {
                    if (line.TryGetProperty("error", out var error))
                    {
                        var message = CliRunner.Str(error, "message") ?? error.ToString();
                        // The lost-session check comes before the sign-in check, so a missing
                        // thread surfaces as a lost session and not as a sign-in problem.
                        throw message.Contains("no rollout found", StringComparison.OrdinalIgnoreCase)
                            ? new SessionLostException("Codex's session for this discussion couldn't be found.")
                            : SignIn.LooksExpired(message)
                                ? Authentication.Rejected(message)
                                : new AgentException($"Codex couldn't start ({message}).");
                    }
                    return line.GetProperty("result");
                }
            }
            // The stream ended before our reply came, so stderr is the only account of why.
            throw new AgentException($"Codex stopped while starting: {CliRunner.Tail(session.Errors, 6)}");
        }

        try
        {
            session = new JsonLines(
                Exe!, ["app-server", .. WithoutExtras(), .. Authentication.CodexArguments()],
                folder, cancel, Authentication.EnvironmentOverrides());
            await Rpc("initialize", new JsonObject
            {
                ["clientInfo"] = new JsonObject { ["name"] = "zenrilio", ["title"] = "ZenrilioAI", ["version"] = "0.1" },
                ["capabilities"] = null,
            });
            // A notification, so it has no id and gets no reply.
            await session.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "initialized" });

            JsonElement thread;
            // Resume only when there is a kept id and resuming was asked for. Otherwise a new
            // thread starts, ephemeral when nothing is kept.
            if (keep != null && resume)
                thread = await Rpc("thread/resume", new JsonObject
                {
                    ["threadId"] = keep, ["cwd"] = folder,
                    ["approvalPolicy"] = "untrusted", ["sandbox"] = "workspace-write",
                    ["config"] = SandboxConfig(), ["excludeTurns"] = true,
                });
            else
                thread = await Rpc("thread/start", new JsonObject
                {
                    ["cwd"] = folder,
                    ["approvalPolicy"] = "untrusted", ["sandbox"] = "workspace-write",
                    ["ephemeral"] = keep == null,
                    ["config"] = SandboxConfig(),
                });
            var id = thread.GetProperty("thread").GetProperty("id").GetString()!;

            var prompts = new JsonArray
            {
                new JsonObject { ["type"] = "text", ["text"] = prompt, ["text_elements"] = new JsonArray() },
            };
            foreach (var path in images ?? [])
                prompts.Add(new JsonObject { ["type"] = "localImage", ["path"] = path });
            // Sent without waiting: its reply comes back in the loop below as a line with no
            // "method". Only an error in that reply stops the turn.
            await session.SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = ++next, ["method"] = "turn/start",
                ["params"] = new JsonObject { ["threadId"] = id, ["input"] = prompts },
            });

            // The last agent message of the turn is the reply.
            var refused = new List<string>();
            var changes = new Dictionary<string, JsonElement>();
            var usage = new List<TokenUsage>();
            string? reply = null, problem = null;
            while (await session.ReadAsync() is { } line)
            {
                var method = CliRunner.Str(line, "method");
                // A line without an object "params" gets an empty one, so the lookups below find
                // nothing instead of throwing.
                var @params = line.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object
                    ? p : JsonDocument.Parse("{}").RootElement;

                if (method == null)
                {
                    // A reply to one of our own requests: only a refusal matters.
                    if (line.TryGetProperty("error", out var error))
                        throw new AgentException($"Codex couldn't start working ({CliRunner.Str(error, "message") ?? error.ToString()}).");
                    continue;
                }
                // A line with both a "method" and an "id" is a request from Codex, and every one
                // gets exactly one answer. Codex waits for it, so a request left unanswered would
                // stall the turn.
                if (line.TryGetProperty("id", out var askId))
                {
                    string? declined;
                    JsonObject result;
                    switch (method)
                    {
                        case "item/commandExecution/requestApproval":
                            var command = CliRunner.Str(@params, "command") ?? "";
                            var cwd = CliRunner.Str(@params, "cwd") ?? folder;
                            // Checked in this order: typing into a running command first, then any
                            // network context or proposed network amendment, and only then the
                            // working folder. So a network request made inside the folder is still
                            // declined.
                            declined = CliRunner.Str(@params, "kind") == "writeStdin" ? "typing into a running command" :
                                @params.TryGetProperty("networkApprovalContext", out var net) &&
                                net.ValueKind != JsonValueKind.Null ||
                                @params.TryGetProperty("proposedNetworkPolicyAmendments", out var granted) &&
                                granted.ValueKind == JsonValueKind.Array && granted.GetArrayLength() > 0 ?
                                    "network access" :
                                CliRunner.Inside(cwd, folder) ? null : $"running a command in {cwd}";
                            if (declined is { })
                            {
                                refused.Add($"ZenrilioAI declined {declined} without asking (never allowed): {CliRunner.Short(command, 160)}");
                                result = new JsonObject { ["decision"] = "decline" };
                            }
                            else
                                result = new JsonObject { ["decision"] = await session.AskPersonAsync(approve, new ApprovalRequest(
                                    "run a command", $"{command}\n\nin {cwd}", true,
                                    $"command:{cwd}|{command}", "this exact command")) ? "accept" : "decline" };
                            break;
                        case "item/fileChange/requestApproval":
                            if (CliRunner.Str(@params, "grantRoot") is { } extra)
                            {
                                refused.Add($"ZenrilioAI declined writing to another folder without asking (never allowed): {extra}");
                                result = new JsonObject { ["decision"] = "decline" };
                                break;
                            }
                            // A change is only known from an earlier "item/started" with the same
                            // id. If that never came, no path check runs and the person is asked
                            // with no file list.
                            var key = CliRunner.Str(@params, "itemId") ?? "";
                            var what = changes.TryGetValue(key, out var change) ? Describe(change) : "(Codex didn't say which files)";
                            // A change that reaches outside the folder is declined without asking.
                            if (changes.TryGetValue(key, out change) &&
                                Paths(change).Any(p => !CliRunner.Inside(p, folder)))
                            {
                                refused.Add($"ZenrilioAI declined a change outside the folder without asking (never allowed): {CliRunner.Short(what, 160)}");
                                result = new JsonObject { ["decision"] = "decline" };
                                break;
                            }
                            result = new JsonObject { ["decision"] = await session.AskPersonAsync(approve, new ApprovalRequest(
                                "change files", what, true, null, null)) ? "accept" : "decline" };
                            break;
                        case "item/permissions/requestApproval":
                            refused.Add($"ZenrilioAI declined more permissions without asking (never allowed): {CliRunner.Short(CliRunner.Str(@params, "reason") ?? "", 160)}");
                            // Permission requests are answered with a grant rather than a
                            // decision, so an empty grant is how they are turned down.
                            result = new JsonObject
                            {
                                ["permissions"] = new JsonObject(),   // An empty grant declines everything.
                                ["scope"] = "turn",
                            };
                            break;
                        // Not a request this code knows: it is answered with JSON-RPC's "method
                        // not found" (-32601), so Codex isn't left waiting.
                        default:
                            await session.SendAsync(new JsonObject
                            {
                                ["jsonrpc"] = "2.0", ["id"] = JsonLines.Copy(askId),
                                ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "ZenrilioAI doesn't answer this." },
                            });
                            // The error is already sent, so the shared reply below must not be
                            // sent as well.
                            continue;   // Not an approval: no question was put to anyone.
                    }
                    await session.SendAsync(new JsonObject
                    {
                        ["jsonrpc"] = "2.0", ["id"] = JsonLines.Copy(askId), ["result"] = result,
                    });
                    continue;
                }

                var item = @params.ValueKind == JsonValueKind.Object && @params.TryGetProperty("item", out var taken)
                    ? taken : default;

                switch (method)
                {
                    case "item/started" when CliRunner.Str(item, "type") == "fileChange":
                        changes[CliRunner.Str(item, "id") ?? ""] = item;
                        break;
                    case "item/completed" when CliRunner.Str(item, "type") == "agentMessage":
                        // Each agent message replaces the last, so the reply is the final one. A
                        // message without text keeps the one before it.
                        reply = CliRunner.Str(item, "text") ?? reply;
                        break;
                    case "item/completed" when CliRunner.Str(item, "type") == "commandExecution" &&
                        CliRunner.Str(item, "status") == "failed" &&
                        CodexConnector.BlockedBy(CliRunner.Str(item, "aggregatedOutput") ?? "") is { } sandboxed:
                        refused.Add($"{sandboxed} blocked the command {CliRunner.Short(CliRunner.Str(item, "command") ?? "", 160)}");
                        break;
                    case "item/completed" when CliRunner.Str(item, "type") == "fileChange" &&
                        CliRunner.Str(item, "status") == "failed":
                        refused.Add($"the sandbox refused the file change {CliRunner.Short(Describe(item), 160)}");
                        break;
                    case "error":
                        // Only the latest error is kept. A failed turn's own message below takes
                        // precedence over it.
                        problem = @params.TryGetProperty("error", out var error) ? CliRunner.Str(error, "message") : @params.ToString();
                        break;
                    case "thread/tokenUsage/updated" when TokenUsage.FromCodexUpdate(@params) is { } spent:
                        usage.Add(spent);
                        break;
                    case "turn/completed":
                        // A failed turn's message replaces any earlier error event's. A failed
                        // turn without an error object keeps the earlier one.
                        var turn = @params.GetProperty("turn");
                        if (CliRunner.Str(turn, "status") == "failed" && turn.TryGetProperty("error", out var failure) &&
                            failure.ValueKind == JsonValueKind.Object)
                            problem = CliRunner.Str(failure, "message") ?? problem;
                        // Input is closed before returning, so the app-server sees the session end
                        // before it is disposed.
                        session.CloseInput();
                        if (string.IsNullOrWhiteSpace(reply))
                            throw new AgentException(problem == null ? "Codex finished without a reply." : $"Codex stopped with an error: {problem}");
                        return new AgentReply(reply!.Trim(), refused, keep != null ? id : null,
                            usage.Count > 0 ? TokenUsage.Sum(usage) : null);
                }
            }
            // The stream closed without "turn/completed"; the last error event is reported if
            // there was one, else the tail of stderr.
            throw new AgentException($"Codex stopped before finishing: {problem ?? CliRunner.Tail(session.Errors, 6)}");
        }
        finally { session?.Dispose(); }
    }

    /// <summary>
    /// Every path a change touches, including where a move goes, so a MOVE out of the folder is judged too.
    /// </summary>
    private static IEnumerable<string> Paths(JsonElement change)
    {
        if (!change.TryGetProperty("changes", out var top) || top.ValueKind != JsonValueKind.Array)
            return [];
        // A file with no move yields a null destination, which OfType drops.
        return top.EnumerateArray().SelectMany(c => new[]
        {
            CliRunner.Str(c, "path"),
            c.TryGetProperty("kind", out var kind) ? CliRunner.Str(kind, "move_path") : null,
        }).OfType<string>();
    }

    /// <summary>
    /// Turns off Codex's apps and computer use, and every MCP server and plugin named in its own config.
    /// </summary>
    private static IEnumerable<string> WithoutExtras()
    {
        // Apps and computer use are disabled even when the config can't be read, because the early
        // exit below comes after them.
        yield return "--disable"; yield return "apps";
        yield return "--disable"; yield return "computer_use";

        string config;
        try
        {
            config = File.ReadAllText(Path.Combine(CodexHome(), "config.toml"));
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        // A quoted table name is captured in group 1 and a bare one in group 2. Example:
        // [mcp_servers."my server"] gives mcp_servers.my server.enabled=false, and
        // [mcp_servers.docs] gives mcp_servers.docs.enabled=false. Dotted sub-tables don't match.
        foreach (Match server in Regex.Matches(config,
                     @"^\[mcp_servers\.(?:""([^""]+)""|([^\].""]+))\][ \t]*\r?$", RegexOptions.Multiline))
        {
            yield return "-c";
            yield return $"mcp_servers.{(server.Groups[1].Success ? server.Groups[1] : server.Groups[2]).Value}.enabled=false";
        }
        foreach (Match plugin in Regex.Matches(config,
                     @"^\[plugins\.(?:""([^""]+)""|([^\].""]+))\][ \t]*\r?$", RegexOptions.Multiline))
        {
            yield return "-c";
            yield return $"plugins.{(plugin.Groups[1].Success ? plugin.Groups[1] : plugin.Groups[2]).Value}.enabled=false";
        }
    }

    /// <summary>
    /// What a file-change request WANTS, in the person's words -- one line per file, so
    /// a patch working across several files is not reduced to just one of them.
    /// </summary>
    private static string Describe(JsonElement change)
    {
        if (!change.TryGetProperty("changes", out var list) || list.ValueKind != JsonValueKind.Array)
            return "(no details)";
        var builder = new System.Text.StringBuilder();
        foreach (var file in list.EnumerateArray())
        {
            // The kind's "type" is what says add or delete; anything else, or no kind, reads as a
            // change.
            string what = file.TryGetProperty("kind", out var kind) ? CliRunner.Str(kind, "type") switch
            {
                "add" => "New file",
                "delete" => "Delete",
                _ => "Change",
            } : "Change";
            builder.AppendLine($"{what}: {CliRunner.Str(file, "path")}");
            // The text to be applied is what the person is consenting to.
            if (CliRunner.Str(file, "diff") is { Length: > 0 } diff)
                builder.AppendLine(CliRunner.Short(diff, 2500)).AppendLine();
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The settings of a write turn: a private scratch folder as the only extra writable root and as the
    /// temp and app-data folders of its commands, and no network.
    /// </summary>
    private static Dictionary<string, object> WriteSandbox()
    {
        // Created on every write turn, so the writable root exists before Codex is told about it.
        var scratch = Path.Combine(AppInfo.LocalData, "codex-temp");
        Directory.CreateDirectory(scratch);

        // WriteSandbox uses only bool, string and string[] values, which are the types Toml and
        // SandboxConfig can convert. A value of another type makes both of them throw.
        return new()
        {
            ["sandbox_workspace_write.exclude_tmpdir_env_var"] = true,
            ["sandbox_workspace_write.exclude_slash_tmp"] = true,
            ["sandbox_workspace_write.network_access"] = false,
            ["sandbox_workspace_write.writable_roots"] = new[] { scratch },
            ["shell_environment_policy.set.TEMP"] = scratch,
            ["shell_environment_policy.set.TMP"] = scratch,
            ["shell_environment_policy.set.APPDATA"] = scratch,
        };
    }

    private static JsonObject SandboxConfig()
    {
        var config = new JsonObject();
        foreach (var (path, value) in WriteSandbox())
            config[path] = value switch
            {
                bool flag => JsonValue.Create(flag),
                string text => JsonValue.Create(text),
                string[] list => new JsonArray(list.Select(t => JsonValue.Create(t) as JsonNode).ToArray()),
                _ => throw new ArgumentException($"No JSON form for {value.GetType().Name}."),
            };
        return config;
    }

    /// <summary>The TOML form of a setting, for a <c>-c</c> override.</summary>
    private static string Toml(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        string text => JsonSerializer.Serialize(text, ZenrilioJson.Default.String),
        string[] list => "[" + string.Join(", ", list.Select(t => JsonSerializer.Serialize(t, ZenrilioJson.Default.String))) + "]",
        _ => throw new ArgumentException($"No TOML form for {value.GetType().Name}."),
    };

    private static string CodexHome() =>
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

    /// <summary>
    /// The features THIS Codex understands, asked of it as <c>features list</c> -- the name is in the
    /// first column, the stage after it. Asked once per location; a feature marked <c>removed</c> is left
    /// out, because switching off something Codex no longer has is what it would refuse.
    /// </summary>
    private (string Location, HashSet<string>? Names)? _features;

    public HashSet<string>? Features
    {
        get
        {
            if (Exe is not { } exe) return null;
            // Cached per executable path. A failed query (null) is cached too, so it is not
            // retried until Codex is found somewhere else.
            if (_features is { } cached && cached.Location == exe) return cached.Names;
            HashSet<string>? names = null;
            try
            {
                using var asking = ChildProcess.Start(new ProcessStartInfo(exe, "features list")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                });
                var said = asking.StandardOutput.ReadToEndAsync();
                // Read even though it is unused, so a full stderr pipe can't block the child
                // before it exits.
                asking.StandardError.ReadToEndAsync();   // draining it is what stops the child blocking
                // Waits at most 15 seconds. A timeout or a nonzero exit leaves the names null,
                // which reads as unknown.
                if (asking.WaitForExit(15000) && asking.ExitCode == 0)
                    names = said.Result.Split('\n')
                        .Select(line => line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
                        .Where(parts => parts.Length >= 2 && !parts[1].Equals("removed", StringComparison.OrdinalIgnoreCase))
                        .Select(parts => parts[0])
                        .ToHashSet(StringComparer.Ordinal);
            }
            catch (Exception problem) when (problem is System.ComponentModel.Win32Exception or IOException or
                                                InvalidOperationException or AgentException or PlatformNotSupportedException)
            { }

            _features = (exe, names);
            return names;
        }
    }

    /// <summary>
    /// Turns a mind's tools off: every switch in <see cref="NoToolFeatures"/> that this Codex reports,
    /// and web search.
    /// </summary>
    public IEnumerable<string> NoToolsArguments()
    {
        var known = Features;
        // When the features are unknown, nothing is disabled here; only web search is turned off.
        foreach (var feature in NoToolFeatures.Where(f => known?.Contains(f) == true))
        {
            yield return "--disable"; yield return feature;
        }
        yield return "-c"; yield return "web_search=\"disabled\"";
    }

    /// <summary>
    /// Why a mind without tools may still reach this PC through Codex -- or <c>null</c> when the switch
    /// that closes it (<c>shell_tool</c>) is one this version reports.
    /// </summary>
    public string? NoToolsGap => Features is { } known
        ? known.Contains("shell_tool") ? null
            : "This version of Codex has no switch ZenrilioAI knows for turning its command tool off, so it may still read files on this PC when it has no tools."
        : "ZenrilioAI couldn't ask Codex which of its tools can be turned off, so Codex may still read files on this PC when it has no tools.";

    /// <summary>The runtime features that turn a mind's tools off.</summary>
    public static readonly string[] NoToolFeatures = ["shell_tool", "unified_exec", "view_image", "image_generation", "skill_search"];

    /// <summary>
    /// Keeps the person's own Codex configuration out of the turn; only the Windows sandbox setting
    /// from it is carried over.
    /// </summary>
    internal static IEnumerable<string> Isolated()
    {
        yield return "--ignore-user-config";

        if (WindowsSandbox() is { } mode)
        {
            // The only user setting carried over past --ignore-user-config.
            yield return "-c"; yield return $"windows.sandbox=\"{mode}\"";
        }
    }

    /// <summary><c>[windows].sandbox</c> from the CLI's own config, or <c>null</c> when it is absent.</summary>
    private static string? WindowsSandbox()
    {
        try
        {
            // The inner match takes the [windows] section up to the next header or the end of the
            // file. Then the first sandbox line in it with a lowercase name made of letters, "_"
            // or "-" gives the mode.
            return Regex.Match(
                    Regex.Match(File.ReadAllText(Path.Combine(CodexHome(), "config.toml")),
                        @"^\[windows\][ \t]*\r?$(.*?)(?=^\[|\z)", RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value,
                    @"^\s*sandbox\s*=\s*""([a-z_-]+)""", RegexOptions.Multiline) is { Success: true } found
                ? found.Groups[1].Value
                : null;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// What the sandbox REFUSED in an <c>exec</c> stream -- a sandbox block is not something a mind did
    /// and must not be logged as such.
    /// </summary>
    private static List<string> Refused(string events)
    {
        var refused = new List<string>();
        foreach (var raw in events.Split('\n'))
        {
            if (!raw.Contains("\"item.completed\"", StringComparison.Ordinal)) continue;
            try
            {
                using var document = JsonDocument.Parse(raw);
                if (!document.RootElement.TryGetProperty("item", out var item)) continue;
                var kind = item.TryGetProperty("type", out var t) ? t.GetString() : null;

                // Only a command that did not complete and whose output names a block counts.
                var status = item.TryGetProperty("status", out var s) ? s.GetString() : null;
                // Anything other than "completed" counts, but only with output that BlockedBy
                // recognises. Other failed commands are the mind's own and are not listed.
                if (kind == "command_execution" && status != "completed" &&
                    item.TryGetProperty("aggregated_output", out var shellOutput) &&
                    BlockedBy(shellOutput.GetString() ?? "") is { } blocker)
                    refused.Add($"{blocker} blocked the command {Short(item.TryGetProperty("command", out var words) ? words.GetString() ?? "" : "")}");
                else if (kind == "file_change" && status == "failed")
                    refused.Add($"the sandbox refused the file change {Short(item.TryGetProperty("changes", out var changes) ? changes.ToString() : "")}");
            }
            catch (JsonException) { }
        }
        return refused;
    }

    /// <summary>
    /// Names what refused, from the words of the refusal: Windows Security, or the sandbox.
    /// </summary>
    private static string? BlockedBy(string output)
    {
        bool Any(params string[] words) => words.Any(w => output.Contains(w, StringComparison.OrdinalIgnoreCase));
        // The antivirus words are checked first, so output naming both a virus and a denial is put
        // down to Windows Security.
        return Any("antivirus", "malicious content", "contains a virus", "potentially unwanted software") ? "Windows Security (antivirus)" :
            Any("Access to the path", "Access is denied", "Permission denied", "Read-only file system", "language mode") ? "the sandbox" :
            null;
    }

    /// <summary>
    /// Example: 200 characters become the first 160 followed by "…".
    /// </summary>
    private static string Short(string text) => text.Length <= 160 ? text : text[..160] + "…";
}
