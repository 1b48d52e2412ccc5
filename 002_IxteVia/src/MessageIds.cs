namespace IxteVia;

using System.Security.Cryptography;
using System.Text;

/// A message's id is a fingerprint of the record itself rather than its position in the log
/// file. A fingerprint repeats when two records share a timestamp, speaker, and text, so among
/// equal ones the ids are numbered in order.
public static class MessageIds
{
    /// The id each of the messages takes: a fingerprint of its own record, numbered among the
    /// records with the same fingerprint.
    public static IReadOnlyList<string> For(IReadOnlyList<ChatMessage> messages)
    {
        var ids = new List<string>(messages.Count);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var message in messages) {
            var key = Fingerprint(message);
            // Counts start at 1, so the first record with a fingerprint keeps the bare key and
            // later equal ones get "-2", "-3" in log order.
            seen[key] = seen.TryGetValue(key, out var n) ? n + 1 : 1;
            ids.Add(seen[key] == 1 ? key : $"{key}-{seen[key]}");
        }
        return ids;
    }

    /// The id a message takes by position in the full log, or null for one it won't have.
    public static string? OfNumber(IReadOnlyList<ChatMessage> messages, int number) =>
        number >= 0 && number < messages.Count ? For(messages)[number] : null;

    /// The position an id has in the full log, -1 when nothing there bears it.
    public static int NumberOf(IReadOnlyList<ChatMessage> messages, string id)
    {
        // Ids depend on earlier duplicates, so they are rebuilt over the whole log rather than
        // computed for one message.
        var ids = For(messages);
        for (var i = 0; i < ids.Count; i++)
            if (ids[i] == id) return i;
        return -1;
    }

    /// A short digest of the message's time to the second, its speaker ("system" for system
    /// lines), and its text.
    private static string Fingerprint(ChatMessage message)
    {
        var speaker = message.Kind == MessageKind.System ? "system" : message.Speaker;
        // Dropping carriage returns keeps the id equal whether the log was saved with CRLF or LF
        // endings.
        var text = message.Text.Replace("\r", "").Trim(); // line endings and padding aren't the message's
        // Time is cut to whole seconds, so two records differing only below a second share a
        // fingerprint and fall back on numbering.
        var record = $"{message.At:yyyyMMddHHmmss}\n{speaker}\n{text}";
        // Twelve hex digits are 48 bits of the digest; the "m" prefix keeps the id from starting
        // with a digit.
        return "m" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(record)))[..12].ToLowerInvariant();
    }
}
