namespace IxteVia;

/// <summary>
/// Who or what a message in a discussion came from.
/// </summary>
/// Who a line in the transcript was said by.
public enum MessageKind
{
    User,
    Agent,
    System,
    Error,

    // The other names callers use for the same speakers.
    Person = User,
    Human = User,
    /// <summary>What the discussion holds once someone has asked in it.</summary>
    Conversation = User,
    Member = Agent,
    Ai = Agent,
    Spoke = Agent,
    Assistant = Agent,
    Answer = Agent,
    Verdict = Agent,
    /// <summary>A reply, which may carry step lists.</summary>
    Steps = Agent,
}
