namespace IxteVia;

/// <summary>One step a tool wants to take, shown to the user as-is.</summary>
/// <param name="Repeat">How the command is said when it runs again, if it comes back (`gswin64c`); null when running it once is all it does.</param>
/// <param name="RepeatMeans">
/// What allowing it is worth the next time it is asked: what the command itself does, for a command
/// whose argument changes on every invocation.
/// </param>
public sealed record ApprovalRequest(
    string Action,
    string Detail,
    bool InFolder = true,
    string? Repeat = null,
    string? RepeatMeans = null);

/// <summary>One reply from a tool, together with anything it asked before giving it.</summary>
/// <param name="Text">What the tool said.</param>
/// <param name="Refused">Steps the user declined, not to be tried again.</param>
/// <param name="Session">A session the connector would like the caller to remember, or null.</param>
public sealed record AgentReply(string Text, IReadOnlyList<string> Refused, string? Session = null,
    TokenUsage? Usage = null);

/// <summary>A way of asking a coding-agent CLI a question and getting a reply.</summary>
public interface IAgentConnector
{
    /// <summary>Why this tool cannot be used on this computer, or null when it can.</summary>
    string? Problem { get; }

    /// <summary>Ask a question and get the tool's reply.</summary>
    /// <remarks>
    /// This takes the folder as a parameter rather than as a property set before asking, so
    /// that callers working on several folders at once cannot configure a tool for one folder
    /// and then have the answer land in another.
    /// </remarks>
    Task<AgentReply> AskAsync(string prompt, string? folder, AgentAccess access, CancellationToken cancel);

    /// <summary>Whether <see cref="AskAsync"/> pays attention to <paramref name="access"/> at all.</summary>
    bool CanEdit { get; }

    /// <summary>Whether the caller may carry a reply's session into the next <see cref="AskAsync"/>.</summary>
    bool KeepsSessions { get; }

    /// <summary>A tool this connector offers that it cannot honour, or null when the description is the truth.</summary>
    string? NoToolsGap { get; }

    /// <summary>Whether this tool has tools of its own to act with.</summary>
    bool HasTools { get; }

    /// <summary>Whether this tool is carried from inside a web page.</summary>
    bool UsesBrowser { get; }

    /// <summary>Whether <see cref="AskAsync"/> runs small helper processes that can outlive a failure.</summary>
    bool UsesHelpers { get; }

    /// <summary>The command that sets this tool up on this operating system, while it is not signed in.</summary>
    (string Program, string Arguments)? SignInCommand { get; }

    /// <summary>Whether the tool is signed in: yes, no, or null when it cannot be told without asking.</summary>
    Task<bool?> SignedInAsync(CancellationToken cancel);
}

/// <summary>A reason to tell the user rather than to crash.</summary>
public class AgentException : Exception
{
    /// <summary>
    /// The code is optional and left null when the message alone says enough.
    /// </summary>
    public AgentException(string message, string? code = null) : base(message) => Code = code;

    /// <summary>A short code naming the kind of problem, or null.</summary>
    public string? Code { get; }
}

/// <summary>People named in a message with <c>@name</c>.</summary>
public static class Mentions
{
    /// <summary>Addresses everyone in the chat at once. Reserved: no person may use this name.</summary>
    public const string All = "all";
    /// <summary>
    /// Names that <paramref name="text"/> addresses, in the order they were addressed, each once.
    /// </summary>
    /// <remarks>
    /// A name counts only where no letter or digit touches it on either side, and an address in the
    /// middle of a sentence still counts.
    /// </remarks>
    public static IReadOnlyList<string> Find(string text, IEnumerable<string> names)
    {
        // "all" is searched like any other name, so "@all" shows up in the result alongside the
        // people addressed and can be acted on by the caller.
        var chat = names.Append(All).ToList();
        var found = new List<(int Position, string Name)>();
        foreach (var name in chat)
        {
            int i = 0;
            // The search ignores case, so "@Bob" addresses "bob"; an empty name would match every
            // '@' followed by a non-letter.
            while ((i = text.IndexOf("@" + name, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = i + name.Length + 1;
                // Checking only letters and digits means punctuation such as "(@bob," or "@bob:"
                // still counts as an address.
                bool before = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
                // The end is past the '@' and the name; when it reaches the text's length the name
                // ends the message, so there is nothing after it to test.
                bool after = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                // Only the first standalone address of each name is kept, since later ones would
                // only repeat it; the position recorded is where that name first stood on its own.
                if (before && after) { found.Add((i, name)); break; }
                // Skipping past the whole match means "@alice2 @alice" still finds the second,
                // while a name that is only part of a longer word is never taken.
                i = end;
            }
        }
        // Order comes from the first valid match of each name, so "@bob hi @amy" gives bob then
        // amy; Distinct keeps the first spelling when two names differ only by case.
        return found.OrderBy(f => f.Position).Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>A discussion read back from the JSON the app writes after every answer.</summary>
/// <param name="Folder">The folder the discussion is about, from its <c>meta</c> record.</param>
/// <param name="Messages">The user's questions and the tools' answers, in order.</param>
public sealed record SavedDiscussion(string Folder, IReadOnlyList<ChatMessage> Messages);
