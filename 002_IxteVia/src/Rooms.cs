namespace IxteVia;

/// <summary>
/// A room you can leave: the main room everyone starts in, and whatever breakouts the
/// host opens. Nobody ever leaves AIs ALONE in a room, because an AI with nobody to answer cannot
/// simulate anyone. It narrates a conversation to itself, which is exactly the failure a
/// separation is supposed to prevent.
/// </summary>
/// <param name="Humans">who is in the room (the host first)</param>
/// <param name="Ais">which AIs are in it right now</param>
/// <param name="Closed">closing brings everyone back to the main room and keeps the room as a record</param>
/// <param name="Tools">this breakout lets its AIs use their tools (the editor's edits to the project folder, the rest's reading)</param>
/// <param name="Group">the separation cascade that opened this room (null for one opened on its own)</param>
/// <param name="Opened">when the breakout was opened (default for the main room)</param>
public sealed record Room(string Id, string Name,
    IReadOnlyList<string> Humans, IReadOnlyList<string> Ais,
    bool Closed = false, bool Tools = false, string? Group = null,
    DateTime Opened = default)
{
    public bool IsMain => Id == Rooms.Main;
}

/// <summary>One entry of the host's room log (what happened, to whom, when).</summary>
public sealed record RoomEvent(DateTime At, string Room, string What);

/// <summary>The part of a discussion file that lives beside it on disk.</summary>
public sealed record SavedRooms(IReadOnlyList<Room> Rooms, IReadOnlyList<RoomEvent> Events);

/// <summary>
/// The discussion's rooms: which AIs talk in which, what the host opened, what happened.
///
/// Who counts as a HUMAN: the host, and the guests at the main table. Breakouts are the host's alone.
///
/// The main room keeps filling by itself: an AI that has no open breakout is where it sits.
/// </summary>
public sealed class Rooms
{
    public const string Main = "main";

    private readonly List<Room> _breakouts = new();
    private readonly List<RoomEvent> _events = new();
    private int _next = 1;

    /// <summary>The people at the main table besides the host.</summary>
    public IReadOnlyList<string> Guests { get; set; } = [];

    public Rooms(string host) => Host = host;

    public string Host { get; }

    // ——— What the rooms look like now ———

    /// <summary>Every room there is, main first, breakouts in order opened (closed ones included, as records).</summary>
    public IReadOnlyList<Room> All(IEnumerable<string> ais) =>
        new[] { MainRoom(ais) }.Concat(_breakouts).ToList();

    public IReadOnlyList<Room> Open => _breakouts.Where(r => !r.Closed).ToList();

    public IReadOnlyList<RoomEvent> Events => _events.ToList();

    public Room MainRoom(IEnumerable<string> ais) => new(
        Main, "Main room",
        Guests.Prepend(Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        ais.Where(a => BreakoutOf(a) is null).ToList());
    // (no Opened: the main room opened when the discussion did)

    /// <summary>The open breakout an AI is in, if it has moved; otherwise it is in the main room.</summary>
    public Room? BreakoutOf(string ai) => _breakouts.FirstOrDefault(r =>
        !r.Closed && r.Ais.Contains(ai, StringComparer.OrdinalIgnoreCase));

    public Room? Find(string id, IEnumerable<string> ais) =>
        id == Main ? MainRoom(ais) : _breakouts.FirstOrDefault(r => r.Id == id);

    /// <summary>Is this AI in that room right now (a breakout it moved to does not count as the main room holding it)?</summary>
    public bool Holds(string roomId, string ai) =>
        roomId == Main ? BreakoutOf(ai) is null : BreakoutOf(ai)?.Id == roomId;

    /// <summary>
    /// Does this room take turns: the main room always does, a breakout only while it is open and has a person in it.
    /// </summary>
    public bool TakesTurns(string roomId) => roomId == Main || _breakouts.FirstOrDefault(r => r.Id == roomId)
        is { Closed: false } b && b.Humans is { Count: > 0 };

    /// <summary>
    /// Opens a breakout with these AIs in it, moving them out of wherever they are (the main room included; one
    /// room each, so a room always means something). The host is the only person a breakout takes, and it
    /// always needs a person: AIs are never left alone.
    /// </summary>
    public Room Breakout(IReadOnlyList<string> ais, string? name = null, string? group = null,
        IReadOnlyList<string>? humans = null)
    {
        // With no list given, the host is the only person. Duplicates are dropped ignoring case,
        // so the host named twice counts once.
        var people = (humans ?? [Host]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (people.Count == 0) throw new InvalidOperationException("A room always has a person in it: it can't be AIs alone.");
        if (people.Any(p => !p.Equals(Host, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Guests join the main room only, for now; breakouts are the host's.");
        // The people checks come first, so a bad call throws before any AI is moved out of its
        // current room.
        if (ais.Count == 0) throw new InvalidOperationException("A breakout needs at least one AI.");

        // One at a time: opening another room for someone moves them, it does not stack them; this also closes a room
        // that empties.
        foreach (var ai in ais)
            if (BreakoutOf(ai) is { } last) Leave(last, ai);

        // The id counter goes up even if a later step throws, so ids are never reused within a
        // session.
        var room = new Room($"r{_next++}",
            Unique(name ?? string.Join(" + ", people.Concat(ais))), people, ais.ToList(),
            Group: group, Opened: DateTime.Now);
        _breakouts.Add(room);
        Log(room.Id, $"{Host} opened \"{room.Name}\" with {string.Join(" and ", ais)}. It starts empty, and they start fresh sessions there.");
        return room;
    }

    // ——— The host's moves ———

    /// <summary>Distinct NAMES: names are how people tell rooms apart.</summary>
    private string Unique(string name)
    {
        // "Main room" is reserved even though the main room is never in _breakouts. Closed rooms
        // still hold their names, so reopening "Host + Ada" gives "Host + Ada (2)", then "(3)".
        bool Taken(string n) => n.Equals("Main room", StringComparison.OrdinalIgnoreCase)
            || _breakouts.Any(r => r.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
        if (!Taken(name)) return name;
        var i = 2;
        while (Taken($"{name} ({i})")) i++;
        return $"{name} ({i})";
    }

    // AIs only: a human who leaves is handled in LeaveHuman
    private void Leave(Room room, string ai)
    {
        var i = Index(room.Id);
        var ais = room.Ais.Where(a => !a.Equals(ai, StringComparison.OrdinalIgnoreCase)).ToList();
        // Ais are compared ignoring case, the same way BreakoutOf finds them, so "Ada" and "ada"
        // are the same AI.
        _breakouts[i] = room with { Ais = ais };
        Log(room.Id, $"{ai} left \"{room.Name}\".");
        // A breakout with no AIs left has nothing to hold, so it closes rather than leaving the
        // host alone in it.
        if (ais.Count == 0) Close(room.Id);
    }

    /// <summary>All of these AIs go to their own room of two: themselves and the host (final exchanges one-on-one).</summary>
    public IReadOnlyList<Room> Separate(IReadOnlyList<string> ais)
    {
        // The group takes the number the first room of this cascade is about to get, without using
        // it up, so the group of rooms r3, r4 and r5 is "g3".
        var group = $"g{_next}"; // every room of this cascade
        return ais.Select(ai => Breakout([ai], Host + " + " + ai, group: group)).ToList();
    }

    /// <summary>Closes every open breakout: everyone is back in the main room.</summary>
    public void Together()
    {
        // Open is a copy, so closing rooms while looping over it does not change the sequence
        // being walked.
        foreach (var r in Open) Close(r.Id);
    }

    public void Close(string roomId)
    {
        if (roomId == Main) throw new InvalidOperationException("The main room can't be closed.");
        var i = Index(roomId);
        // Closing twice is a no-op, so Together and an emptied room can both close a room without
        // a second log entry.
        if (_breakouts[i].Closed) return;
        // Records are immutable, so the list slot is replaced with a copy. The room keeps its Ais
        // list, which the log line and the saved file use to say who was there.
        _breakouts[i] = _breakouts[i] with { Closed = true }; // then the AIs are simply back in the main room
        Log(roomId, $"\"{_breakouts[i].Name}\" closed; {string.Join(" and ", _breakouts[i].Ais)} {(_breakouts[i].Ais.Count == 1 ? "is" : "are")} back in the main room.");
    }

    /// <summary>A human left: the room forgets them; an emptied room closes.</summary>
    public void LeaveHuman(string roomId, string human)
    {
        if (roomId == Main) throw new InvalidOperationException("The host stays in the main room.");
        var i = Index(roomId);
        var r = _breakouts[i];
        var humans = r.Humans.Where(h => !h.Equals(human, StringComparison.OrdinalIgnoreCase)).ToList();
        _breakouts[i] = r with { Humans = humans };
        Log(roomId, $"{human} left \"{r.Name}\".");
        // The room is closed after the human is removed, and Close finds the updated copy through
        // its index.
        if (humans.Count == 0) Close(roomId);                       // back to the main room
    }

    public void SetTools(string roomId, bool on)
    {
        if (roomId == Main) throw new InvalidOperationException("The main room's tools follow the usual settings.");
        var i = Index(roomId);
        // Setting the same value again logs nothing.
        if (_breakouts[i].Tools == on) return;
        _breakouts[i] = _breakouts[i] with { Tools = on };
        Log(roomId, on
            ? $"{Host} let the AIs in \"{_breakouts[i].Name}\" use their tools: they can read the project folder (and change it, if one is the editor)."
            : $"{Host} turned tools off in \"{_breakouts[i].Name}\".");
    }

    public void Log(string roomId, string what) => _events.Add(new(DateTime.Now, roomId, what));

    // ——— The copy on disk ———

    public void Restore(SavedRooms? saved)
    {
        _breakouts.Clear();
        _events.Clear();
        _next = 1;
        if (saved is null) return;
        // The main room is rebuilt from Guests and the AIs each time, so a saved copy of it is
        // dropped.
        _breakouts.AddRange(saved.Rooms.Where(r => !r.IsMain));
        _events.AddRange(saved.Events);
        // ids are handed out forever: the next one is a number this file has never used
        _next = 1 + _breakouts.Select(r => int.TryParse(r.Id.AsSpan(1), out var n) ? n : 0).DefaultIfEmpty().Max();
    }

    public SavedRooms Save() => new(_breakouts.ToList(), _events.ToList());

    private int Index(string roomId)
    {
        var i = _breakouts.FindIndex(r => r.Id == roomId);
        if (i < 0) throw new InvalidOperationException($"There's no room {roomId}.");
        return i;
    }
}

/// <summary>Where the room copy lives: beside the discussion's own file.</summary>
public static class RoomStore
{
    /// <summary>
    /// Characters not allowed in file names become '_', so "a/b" and "a_b" map to the same file.
    /// </summary>
    public static string FileFor(string folder, string discussionName) =>
        Path.Combine(folder, new string(discussionName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".rooms.json");

    public static SavedRooms? Load(string file)
    {
        if (!File.Exists(file)) return null;
        // A file that isn't valid JSON is moved aside under a timestamped name rather than
        // deleted, and the discussion starts with no rooms. Other read errors are not caught.
        try { return System.Text.Json.JsonSerializer.Deserialize<SavedRooms>(File.ReadAllText(file), ZenrilioJson.Default.SavedRooms); }
        catch (System.Text.Json.JsonException) { File.Move(file, file + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}"); return null; }
    }

    public static void Save(string file, SavedRooms rooms)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a side file and then moving it over the real one means a save cut short
        // leaves the previous copy whole.
        var tmp = file + ".saving";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(rooms, ZenrilioJson.Default.SavedRooms));
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>A discussion's rooms follow when it's renamed.</summary>
    public static void Rename(string from, string to)
    {
        // An existing file at the new name is never overwritten, and a missing source is ignored.
        if (File.Exists(from) && !File.Exists(to)) File.Move(from, to);
    }
}
