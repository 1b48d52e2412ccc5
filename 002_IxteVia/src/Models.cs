namespace IxteVia;

/// One line of the transcript shown in the app window.
public sealed record ChatMessage(
    DateTime At,
    string Speaker,
    string Text,
    MessageKind Kind)
{
    /// The room a message was said in; "main" unless set.
    public string Room { get; init; } = "main";

    /// <summary>
    /// Stamps local time, which the message id later formats to the second.
    /// </summary>
    public static ChatMessage Now(string speaker, string text, MessageKind kind) =>
        new(DateTime.Now, speaker, text, kind);
}
