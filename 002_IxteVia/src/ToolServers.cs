using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxteVia;

/// <summary>
/// An MCP server somebody on this machine already set up to help them along — the
/// command Claude would run, plus the keys it holds.
/// </summary>
/// <remarks>
/// Re-used rather than configured: the Claude app and Claude Code both keep these
/// lists in a file, and making somebody enter a filesystem server that's already in
/// there would be the app ignoring evidence it can easily see. The read is
/// deliberately fail-soft — a file that doesn't exist just means nothing was found.
/// </remarks>
public static class ToolServers
{
    /// <summary>
    /// The configuration files that were looked at and what was in them — shown when
    /// nothing was found, because "no tools configured" hides whether the app looked
    /// in the wrong place or there genuinely is nothing.
    /// </summary>
    public static IReadOnlyList<string> Checked { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// This buffer is filled during a Find. Checked is pointed at it only once every location has
    /// been read.
    /// </summary>
    private static List<string> _checked = new();

    /// <summary>Every MCP server on this machine the app can see, by its own name.</summary>
    public static IReadOnlyList<ToolServer> Find()
    {
        var found = new List<ToolServer>();
        // Each Find starts a fresh list, so Checked shows only the latest search.
        _checked = new List<string>();

        Read(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Claude", "claude_desktop_config.json"), "the Claude app", found);

        // Installed through the Microsoft Store the app's data lives under a
        // package-specific folder, not the usual one. Resolving it at runtime,
        // rather than assuming the name.publisher form, keeps this working no
        // matter who packages it.
        string packages = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        if (Directory.Exists(packages))
            foreach (var dir in Directory.GetDirectories(packages, "Claude_*"))
                Read(Path.Combine(dir, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json"),
                    "the Claude app", found);

        // Wherever else the Claude data is looked for gets looked for here too.
        foreach (var dir in AgentLocator.ClaudeData())
            Read(Path.Combine(dir, "claude_desktop_config.json"), "the Claude app", found);

        // Claude Code's are global to the user; per-project ones would need knowing
        // which project to ask about, and the calling app is not a workspace.
        Read(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json"),
            "Claude Code", found);

        // Checked is published at the end, so a Find still in progress is not shown through it.
        Checked = _checked;
        // First one of a name wins — whichever copy of a name came first is the
        // one that was chosen.
        return found
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// MCP allows nothing but a-z, A-Z, 0-9, underscore and hyphen in a tool name, and
    /// every tool a server offers is "mcp__&lt;server&gt;__&lt;tool&gt;". Any other
    /// character in a server's name becomes an underscore.
    /// </summary>
    public static string ToolPrefix(string name) => Regex.Replace(name, @"[^A-Za-z0-9_-]", "_");

    private static void Read(string file, string source, List<ToolServer> found)
    {
        try
        {
            if (!File.Exists(file)) { _checked.Add(file + ": not there"); return; }
            // The file is opened with sharing for read, write and delete, so the read does not
            // fail or block while the owning app holds the file open or replaces it.
            using var reader = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // These configuration files may carry comments or trailing commas. Plain JSON parsing
            // would reject them and lose the whole file.
            using var doc = JsonDocument.Parse(reader, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // A file that parses but has no mcpServers object counts as looked at, not as a
            // failure.
            if (!doc.RootElement.TryGetProperty("mcpServers", out var servers) || servers.ValueKind != JsonValueKind.Object)
            {
                _checked.Add(file + ": no tools set up");
                return;
            }
            // This is the count before this file was read, so the report line gives only this
            // file's servers.
            int before = found.Count;
            foreach (var s in servers.EnumerateObject())
            {
                var command = CliRunner.Str(s.Value, "command");
                // A server without a command cannot be launched locally and is left out.
                if (command is not { Length: > 0 }) continue;     // a remote one, configured by url

                // Elements of args that are not strings are dropped instead of failing the whole
                // server.
                var args = s.Value.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array
                    ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!).ToList()
                    : new List<string>();

                // Only the variables a server was given in its configuration.
                var env = new Dictionary<string, string>();
                // Only string values are kept. An env entry of any other type is skipped.
                if (s.Value.TryGetProperty("env", out var e) && e.ValueKind == JsonValueKind.Object)
                    foreach (var v in e.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String))
                        env[v.Name] = v.Value.GetString()!;

                found.Add(new ToolServer(s.Name, command, args, env, source));
            }
            _checked.Add(file + $": {found.Count - before} found");
        }
        catch (Exception ex)
        {
            // Any failure, whether access, parse or I/O, is recorded with its reason and does not
            // stop the other files from being read.
            _checked.Add(file + $": couldn't be read ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>Write a config for just the chosen servers, and leave the files on disk alone.</summary>
    public static string WriteConfig(IReadOnlyList<ToolServer> servers)
    {
        Directory.CreateDirectory(AppInfo.Temp);
        // A new random name per call keeps concurrent or repeated writes from overwriting each
        // other. The user's own configuration files are never touched.
        var path = Path.Combine(AppInfo.Temp, $"tools-{Guid.NewGuid():N}.json");
        var doc = new JsonObject();
        foreach (var s in servers)
        {
            var env = new JsonObject();
            foreach (var (k, v) in s.Env) env[k] = v;
            // Add throws if two servers share the same exact name. Find removes duplicates only
            // ignoring case, so a list built elsewhere must already be unique.
            doc.Add(s.Name, new JsonObject { ["command"] = s.Command, ["args"] = ZenrilioJson.Strings(s.Args), ["env"] = env });
        }
        File.WriteAllText(path, new JsonObject { ["mcpServers"] = doc }.ToJsonString());
        return path;
    }
}
