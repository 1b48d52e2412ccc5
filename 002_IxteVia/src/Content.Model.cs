namespace IxteVia;

/// <summary>One selectable model from content.json: <see cref="Id"/> is the CLI's --model value, <see cref="Name"/> the trigger label, <see cref="Tip"/> the tooltip.</summary>
public sealed record ContentModel(string Id, string Name, string Tip);

/// <summary>A Home overview card.</summary>
public sealed record ContentCard(string Title, string Text);

/// <summary>Where to look for an installed coding CLI: a special folder root plus a path, with <c>*</c> standing for "every entry of this folder". In content.json rather than code so a new store needs no rebuild.</summary>
public sealed record ContentPlace(string Root, string Path);
