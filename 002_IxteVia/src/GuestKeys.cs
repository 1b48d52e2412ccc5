using System.Text.Json;

namespace IxteVia;

/// <summary>The allowlist of guest keys plus display names, backed by a JSON file on the SSD. Loaded
/// at startup into memory (source of truth while running); every add/rename/revoke rewrites the file
/// atomically (temp + rename) under a lock so a crash or power-cut can't leave a half-written file.</summary>
public sealed class GuestKeys
{
	private readonly string? _file;
	private readonly object _lock = new();

	public HashSet<string> Keys { get; }
	public Dictionary<string, string> Names { get; }

	public GuestKeys(string? file)
	{
		Keys = new HashSet<string>(StringComparer.Ordinal);
		Names = new Dictionary<string, string>(StringComparer.Ordinal);
		_file = file;
		if (file is null || !File.Exists(file)) return;
		try
		{
			using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
			if (doc.RootElement.TryGetProperty("keys", out JsonElement keys) && keys.ValueKind == JsonValueKind.Array)
				foreach (JsonElement el in keys.EnumerateArray())
				{
					string? k = el.GetString();
					// Null or empty keys are dropped, and a "keys" array holding non-strings throws
					// InvalidOperationException, so the load falls back to an empty list.
					if (!string.IsNullOrEmpty(k)) Keys.Add(k);
				}
			if (doc.RootElement.TryGetProperty("names", out JsonElement names) && names.ValueKind == JsonValueKind.Object)
				foreach (JsonProperty p in names.EnumerateObject())
				{
					string? n = p.Value.GetString();
					// A later duplicate name entry for the same key overwrites the earlier one. A
					// name may exist for a key that is absent from Keys.
					if (!string.IsNullOrEmpty(n)) Names[p.Name] = n;
				}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
		{
			/* unreadable file -> start empty (and the next Save() will replace it) */
		}
	}

	/// <summary>Everyone who has joined, each name once (compared without case), marked for whether
	/// they are among <paramref name="here"/>. A key stored without a name counts under
	/// <paramref name="fallback"/>.</summary>
	public IReadOnlyList<(string Name, bool Here)> JoinedGuests(string fallback, IReadOnlyList<string> here) =>
		Keys.Select(k => Names.TryGetValue(k, out string? n) ? n : fallback)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Select(n => (n, here.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList();

	/// <summary>Forgets every key of this name, since one name can have joined from several
	/// devices, and saves.</summary>
	public void Forget(string fallback, string name)
	{
		// ToList copies the keys so entries can be removed while looping.
		foreach (string k in Keys.ToList())
			if ((Names.TryGetValue(k, out string? n) ? n : fallback).Equals(name, StringComparison.OrdinalIgnoreCase))
			{
				Keys.Remove(k);
				Names.Remove(k);
			}
		Save();
	}

	private sealed record Saved(List<string> Keys, Dictionary<string, string> Names);

	public void Save()
	{
		// With no file path the lists live in memory only, and changes are lost on exit.
		if (_file is null) return;
		lock (_lock)
		{
			// Hand-roll the shape so the source-gen context for Saved isn't needed.
			using var stream = new MemoryStream();
			using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
			{
				w.WriteStartObject();
				w.WriteStartArray("keys");
				foreach (string k in Keys) w.WriteStringValue(k);
				w.WriteEndArray();
				w.WriteStartObject("names");
				foreach ((string k, string v) in Names) w.WriteString(k, v);
				w.WriteEndObject();
				w.WriteEndObject();
			}
			// Path.GetFullPath is used so that a bare file name still yields a directory to
			// create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
			string tmp = _file + ".tmp";
			File.WriteAllBytes(tmp, stream.ToArray());
			// Writing the temp file first and then moving it over the target means a reader sees
			// either the old file or the new one. A crash mid-write leaves at most a stray .tmp
			// file.
			File.Move(tmp, _file, overwrite: true);
		}
	}
}
