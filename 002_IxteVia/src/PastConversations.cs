using System.Text;

namespace IxteVia;

/// <summary>
/// A past conversation that can be picked up again: where it came from, its title, when it was
/// last changed, its size and file (with its position in that file), or the text that was pasted in.
/// </summary>
public sealed record PastConversation(
    string Source, string Title, string Where, DateTime At, long Size, string File,
    int Index = -1, string? Pasted = null)
{
    /// <summary>
    /// A pasted conversation has no file and keeps the default Index of -1; its Size is the text's
    /// UTF-8 byte count, e.g. "héllo" is 6 bytes, not 5.
    /// </summary>
    public static PastConversation FromPaste(string title, string text) => new(
        "Pasted", title, "pasted in", DateTime.Now,
        Encoding.UTF8.GetByteCount(text), "", Pasted: text);

}

/// <summary>One message of a past conversation: when it was said, who said it, and what was said.</summary>
public sealed record PastMessage(DateTime At, string Who, string Text);
