/*
 * Runs command-line AI programs as child processes and talks to them over redirected standard
 * streams. ChildProcess wraps starting and killing with a platform check. CliRunner runs one
 * command to the end, with a prompt fed to standard input and a ten-minute deadline, and holds
 * small text and path helpers. SignIn matches error text against sign-in failures and runs a short
 * status command. JsonLines keeps one process open: a background task moves its output lines into
 * a channel, readers take JSON objects from it one at a time, and each line resets an idle timer.
 * In CliRunner and JsonLines a caller's cancellation surfaces as OperationCanceledException, while
 * an expired timer becomes an AgentException.
 */
global using System.Diagnostics;
global using System.Text;
global using System.Text.Json;
global using System.Text.Json.Nodes;
global using System.Text.Json.Serialization;
global using System.Text.RegularExpressions;
global using System.Threading.Channels;
global using System.Xml;
using System.Threading;
using System.Threading.Tasks;

namespace IxteVia;

internal static class ChildProcess
{
    public static Process Start(ProcessStartInfo start)
    {
        // IsIOS is also true on Mac Catalyst, so that case is excluded and only iPhone or iPad
        // refuse to start anything.
        if (OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst())
        {
            throw new PlatformNotSupportedException("Command-line AIs can't run on iPhone or iPad.");
        }

        // Process.Start can return null, and that case becomes an AgentException naming only the
        // executable's file name.
        return Process.Start(start) ?? throw new AgentException(Path.GetFileName(start.FileName) + " didn't start.", null);
    }

    public static void Kill(Process process)
    {
        // On iPhone or iPad nothing can have been started, so killing does nothing there.
        if (!OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst())
        {
            try
            {
                // The whole tree is killed so that helpers started by the command-line AI do not
                // outlive it.
                process.Kill(entireProcessTree: true);
            }
            // Under Mono a process that exits just before the kill is reported as a failure.
            catch (AggregateException) when (process.HasExited)
            {
            }
        }
    }
}

internal static class CliRunner
{
    /// <summary>
    /// Serves as the whole-run deadline in RunAsync and as the idle limit between lines in
    /// JsonLines.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns the exit code and the full standard output and error text. The prompt is written to
    /// standard input, which is then closed so the child sees end of input.
    /// </summary>
    public static async Task<(int Code, string Out, string Err)> RunAsync(string exe,
        IEnumerable<string> args, string prompt, string folder, CancellationToken cancel,
        IReadOnlyDictionary<string, string>? env = null)
    {
        // A missing folder falls back to the current directory instead of failing the start. Input
        // is UTF-8 without a byte-order mark, so the child's first bytes are the prompt itself.
        var start = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Directory.Exists(folder) ? folder : Environment.CurrentDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes each argument as is, with no quoting by the caller.
        foreach (string argument in args)
        {
            start.ArgumentList.Add(argument);
        }
        SetEnvironment(start, env);
        using Process process = ChildProcess.Start(start);
        // Fires on the caller's cancellation or after the timeout, and the registration below then
        // kills the process, which is what ends the wait for exit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(Timeout);
        using CancellationTokenRegistration kill = deadline.Token.Register(() =>
        {
            try
            {
                // The kill is best effort, and an InvalidOperationException from the process
                // object is ignored.
                if (!process.HasExited)
                {
                    ChildProcess.Kill(process);
                }
            }
            catch (InvalidOperationException)
            {
            }
        });
        // Read both streams while the prompt is being written, so a child
        // that fills its output pipe can't block the prompt from being sent.
        Task<string> output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        Task<string> errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.StandardInput.WriteAsync(prompt);
        process.StandardInput.Close();
        // No token is used here because a kill from the deadline callback makes the process exit,
        // so the wait always ends.
        await process.WaitForExitAsync(CancellationToken.None);
        // The caller's cancellation is checked before the deadline, because the linked deadline
        // source is also cancelled when the caller cancels and would otherwise report a timeout.
        cancel.ThrowIfCancellationRequested();
        if (deadline.IsCancellationRequested)
        {
            throw new AgentException($"No reply after {Timeout.TotalMinutes:0} minutes, so it was stopped.", null);
        }
        // Both reads finish once the child's pipes close, which has happened by the time it exits.
        return (process.ExitCode, await output, await errors);
    }

    /// <summary>
    /// Splitting on '\n' and trimming the end also drops '\r'. Example: "a\r\n\r\nb\n" gives "a",
    /// "", "b", "", and after blanks are removed, "a" and "b".
    /// </summary>
    public static string Tail(string text, int lines = 6) =>
        string.Join(Environment.NewLine, text.Split('\n')
            .Select(l => l.TrimEnd())
            .Where(l => l.Length > 0)
            .TakeLast(lines));

    /// <summary>
    /// A null dictionary leaves the inherited environment unchanged.
    /// </summary>
    internal static void SetEnvironment(ProcessStartInfo start, IReadOnlyDictionary<string, string>? env)
    {
        foreach (var (name, value) in env ?? new Dictionary<string, string>())
        {
            // An empty value removes the variable rather than setting it to an empty string.
            if (value.Length == 0)
            {
                start.Environment.Remove(name);
            }
            else
            {
                // Replaces any inherited value for the same name.
                start.Environment[name] = value;
            }
        }
    }

    /// <summary>
    /// Example: a 200-character text with max 160 becomes its first 160 characters plus "…", 161 in
    /// all.
    /// </summary>
    public static string Short(string text, int max = 160) =>
        text.Length <= max ? text : text[..max] + "…";

    /// <summary>
    /// Gives null unless e is an object whose named property holds a string.
    /// </summary>
    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) &&
                v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// The path is resolved against folder; a rooted path replaces folder in Path.Combine. Example:
    /// folder "/w" with "../x" resolves to "/x" and is outside.
    /// </summary>
    public static bool Inside(string path, string folder)
    {
        try
        {
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))
                          + Path.DirectorySeparatorChar;
            string item = Path.GetFullPath(Path.Combine(folder, path));
            // A separator is appended to both sides so a sibling such as "work2" does not pass as
            // inside "work", while the folder itself still matches. Comparison ignores case only on
            // Windows, whose file names do; elsewhere "Work" is another folder than "work".
            return (item + Path.DirectorySeparatorChar).StartsWith(root,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Any path the framework cannot resolve counts as outside.
            return false;
        }
    }
}

/// <summary>Detects a command-line AI that needs to be signed in.</summary>
internal static class SignIn
{
    /// <summary>
    /// Matched case-insensitively anywhere in the text. The OAuth pattern lets up to 40 characters
    /// on the same line fall between "oauth token" or "oauth session" and the failure word.
    /// </summary>
    static readonly Regex Signs = new(
            "not logged in|please run /login|oauth (token|session)[^\\n]{0,40}" +
            "(expired|revoked|invalid)|(token|session) has expired|authentication_error|" +
            "invalid api key|invalid bearer token|401 unauthorized|refresh token|" +
            "access token could not be refreshed|(log|sign) ?in again",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool LooksExpired(string error) => Signs.IsMatch(error);

    public static SignInNeededException Needed(string agent, string error)
    {
        // Keeps the last three non-blank lines, cut to 300 characters.
        string detail = CliRunner.Short(CliRunner.Tail(error, 3), 300);
        // The full message is for the person; the short detail is passed separately.
        return new SignInNeededException(agent,
                agent + " needs you to sign in again, then send your message again.\n\nDetails: " + detail,
                detail);
    }

    /// <summary>What the command says about sign-in, or null when it cannot
    /// even start.</summary>
    public static async Task<(int Code, string Output)?> StatusAsync(string exe,
        string[] args, CancellationToken cancel,
        IReadOnlyDictionary<string, string>? env = null)
    {
        try
        {
            // Caps the status check at 30 seconds, well under CliRunner's own deadline. An empty
            // prompt means standard input closes at once.
            using var quick = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            quick.CancelAfter(TimeSpan.FromSeconds(30));
            var (code, output, errors) =
                    await CliRunner.RunAsync(exe, args, string.Empty,
                    Environment.CurrentDirectory, quick.Token, env);
            // Both streams are joined so a sign-in message on either one can be matched.
            return (code, output + "\n" + errors);
        }
        catch (Exception e) when (e is AgentException or OperationCanceledException or
                System.ComponentModel.Win32Exception or IOException)
        {
            // A missing executable, a stream failure, the 30-second cap and the caller's
            // cancellation all give null here, not an exception.
            return null;
        }
    }
}

/// <summary>Writes messages to a command-line AI and reads its replies one at a time.</summary>
internal sealed class JsonLines : IDisposable
{
    readonly Process _process;
    /// <summary>
    /// Filled by the error-data event on another thread, so every access takes a lock.
    /// </summary>
    readonly StringBuilder _errors = new();
    /// <summary>
    /// Unbounded, so the pump never waits for a slow reader.
    /// </summary>
    readonly Channel<string> _lines = Channel.CreateUnbounded<string>();
    readonly CancellationToken _cancel;
    /// <summary>
    /// Linked to the caller's token and pushed forward on each line read; when it fires, the
    /// process is killed.
    /// </summary>
    readonly CancellationTokenSource _idle;
    /// <summary>
    /// Disposed first in Dispose so the timer callback cannot touch the process after that.
    /// </summary>
    readonly CancellationTokenRegistration _kill;

    public JsonLines(string exe, IEnumerable<string> args, string folder,
        CancellationToken cancel, IReadOnlyDictionary<string, string>? env = null)
    {
        var start = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Directory.Exists(folder) ? folder : Environment.CurrentDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string argument in args)
        {
            start.ArgumentList.Add(argument);
        }
        CliRunner.SetEnvironment(start, env);
        _process = ChildProcess.Start(start);
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (_errors)
                {
                    _errors.AppendLine(e.Data);
                }
            }
        };
        // Without this call the error-data event never fires.
        _process.BeginErrorReadLine();
        _cancel = cancel;
        _idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        _idle.CancelAfter(CliRunner.Timeout);
        _kill = _idle.Token.Register(Kill);
        // The pump runs in the background for the process's lifetime; its task is not awaited.
        _ = Task.Run(PumpAsync);
    }

    async Task PumpAsync()
    {
        try
        {
            // ReadLineAsync returns null at end of output, which ends the loop.
            while (await _process.StandardOutput.ReadLineAsync() is { } line)
            {
                _lines.Writer.TryWrite(line);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The process stopped or was stopped.
        }
        finally
        {
            // Completing the channel makes readers' WaitToReadAsync return false once it is empty,
            // which is how they see the process close.
            _lines.Writer.TryComplete();
        }
    }

    public string Errors
    {
        get
        {
            lock (_errors)
            {
                return _errors.ToString();
            }
        }
    }

    public async Task<int?> ExitCodeAsync()
    {
        try
        {
            // Waits at most five seconds; a process still running after that gives null.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _process.WaitForExitAsync(wait.Token);
            return _process.ExitCode;
        }
        catch (Exception e) when (e is OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-parses the raw text, so the node is a separate, editable copy that no longer depends on
    /// the source document.
    /// </summary>
    public static JsonNode Copy(JsonElement value) =>
        JsonNode.Parse(value.GetRawText())!;

    public async Task SendAsync(JsonNode message)
    {
        try
        {
            // One JSON message per line, flushed so the child receives it at once.
            await _process.StandardInput.WriteLineAsync(message.ToJsonString());
            await _process.StandardInput.FlushAsync();
        }
        catch (IOException)
        {
            // A broken pipe is rethrown only if cancellation or the idle timer caused it;
            // otherwise it is ignored and the next read sees the process closed.
            Stopped();
        }
    }

    /// <summary>The next message; null once the process is closed.</summary>
    public async Task<JsonElement?> ReadAsync()
    {
        while (true)
        {
            string? line;
            try
            {
                // A false wait means the channel is complete and empty; a cancelled idle token
                // also yields null.
                line = await _lines.Reader.WaitToReadAsync(_idle.Token) &&
                    _lines.Reader.TryRead(out string? next) ? next : null;
            }
            catch (OperationCanceledException)
            {
                line = null;
            }

            // Checked even after a line arrives, so a timeout or caller cancellation throws
            // instead of looking like a normal close.
            Stopped();
            if (line == null)
            {
                return null;
            }

            _idle.CancelAfter(CliRunner.Timeout);
            // Non-object lines such as banners or progress text are skipped, and so is unparseable
            // JSON below.
            if (line.Length == 0 || line[0] != '{')
            {
                continue;
            }

            try
            {
                using JsonDocument json = JsonDocument.Parse(line);
                // Cloned because the parsed document is disposed when this block ends.
                return json.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Reads until no line arrives within quiet, passing only messages with both "id" and "method"
    /// to handle; any other line is dropped.
    /// </summary>
    public async Task DrainAsync(TimeSpan quiet, Func<JsonElement, Task> handle)
    {
        while (true)
        {
            using CancellationTokenSource wait =
                CancellationTokenSource.CreateLinkedTokenSource(_idle.Token);
            wait.CancelAfter(quiet);
            try
            {
                if (!await _lines.Reader.WaitToReadAsync(wait.Token))
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // If only the quiet period ran out, Stopped does not throw and draining ends
                // normally; idle timeout or caller cancellation throw.
                Stopped();
                return;
            }

            // A line taken by another reader in the meantime makes TryRead fail, and the loop
            // waits again.
            if (!_lines.Reader.TryRead(out string? line) || !line.StartsWith('{'))
            {
                continue;
            }

            try
            {
                using JsonDocument json = JsonDocument.Parse(line);
                if (json.RootElement.TryGetProperty("id", out _) &&
                    json.RootElement.TryGetProperty("method", out _))
                {
                    await handle(json.RootElement.Clone());
                }
            }
            catch (JsonException)
            {
                continue;
            }
        }
    }

    /// <summary>Asks the person a question without also counting the time as idle.</summary>
    public async Task<bool> AskPersonAsync(Approver approve, ApprovalRequest request)
    {
        // The idle timer is suspended while the person decides; the caller's token can still
        // cancel.
        _idle.CancelAfter(Timeout.InfiniteTimeSpan);
        try
        {
            return await approve(request, _cancel);
        }
        finally
        {
            // Re-armed even when approval throws, so the process cannot stay without an idle
            // limit.
            _idle.CancelAfter(CliRunner.Timeout);
        }
    }

    public void CloseInput()
    {
        try
        {
            // Closing input tells the child no more messages will come; a pipe already gone is
            // ignored.
            _process.StandardInput.Close();
        }
        catch (IOException)
        {
        }
    }

    void Stopped()
    {
        // The caller is checked first because the linked idle token is also cancelled when the
        // caller cancels.
        _cancel.ThrowIfCancellationRequested();
        if (_idle.IsCancellationRequested)
        {
            throw new AgentException($"No reply after {CliRunner.Timeout.TotalMinutes:0} minutes, so it was stopped.", null);
        }
    }

    void Kill()
    {
        try
        {
            if (!_process.HasExited)
            {
                ChildProcess.Kill(_process);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        // Then the process is killed if still running, before the objects are released.
        _kill.Dispose();
        Kill();
        _process.Dispose();
        _idle.Dispose();
    }
}
