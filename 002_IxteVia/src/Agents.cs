namespace IxteVia;

/// One member of the club as the round sees it, with the connector that runs its calls.
public sealed class Agent
{
    /// <summary>
    /// The name the round knows the member by.
    /// </summary>
    public required string Name { get; init; }
    public required IAgentConnector Connector { get; init; }
    /// Disabled agents sit the round out and aren't asked to confirm.
    public bool Enabled { get; set; } = true;
    /// Whether its CLI said it is signed out, when the program last asked.
    public bool SignedOut { get; set; }
}

/// What an agent is let do around a call, and what the call carries with it.
public sealed record AgentAccess(
    /// Whether the call is given write access.
    bool Write,
    /// Whether the call may read files outside the folders it was granted.
    bool ReadAnywhere,
    /// Who approves the call's actions that need approval, if anyone.
    Approver? AskFirst = null,
    /// Whether the call runs with every tool stripped.
    bool NoTools = false,
    /// Paths of image files to attach to the call.
    IReadOnlyList<string>? Images = null,
    /// The member's external tool servers for this call.
    IReadOnlyList<ToolServer>? Tools = null,
    /// The session the call continues, if any.
    string? Session = null,
    /// Whether the call resumes an earlier conversation.
    bool Resume = false,
    /// Whether the call checks claims on the web.
    bool WebCheck = false,
    /// The member's documents, for the call's progress line.
    IReadOnlyList<string>? Documents = null,
    /// Whether the call's command lines are checked.
    bool CheckCommands = false,
    /// The browser profile session the call uses, if any.
    string? Browser = null,
    /// Whether the member is told about the round's helper program.
    bool Helpers = false,
    /// Receives the call's progress lines as they arrive, so a long call doesn't look dead.
    Action<string>? Progress = null,
    /// Whether the member replies without extended reasoning.
    bool Quick = false,
    /// Receives each statement of the reply as soon as it is available, while the call is
    /// still running.
    Action<string>? Partial = null);

/// A member call that lost its session.
public sealed class SessionLostException : AgentException
{
    /// <summary>
    /// No inner exception is carried; the message alone explains which session was lost.
    /// </summary>
    public SessionLostException(string message) : base(message, null) { }
}

/// A call where the engine reports the user is signed out or needs to sign in. <c>Agent</c>
/// carries the connector's label.
public sealed class SignInNeededException : AgentException
{
    /// <summary>
    /// Agent and Details are kept apart from the message so the sign-in prompt can name the
    /// connector and show the engine's own words.
    /// </summary>
    public SignInNeededException(string agent, string message, string? details)
        : base(message) { Agent = agent; Details = details; }
    /// <summary>
    /// The connector's label, not the member's name.
    /// </summary>
    public string Agent { get; }
    /// <summary>
    /// Null when the engine gave nothing beyond the message.
    /// </summary>
    public string? Details { get; }
}

/// An external tool server a member can use: the command with its arguments and environment,
/// and <see cref="Source"/>, where the entry came from.
public sealed record ToolServer(string Name, string Command, IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env, string Source);
