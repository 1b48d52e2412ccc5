using System.Windows.Forms.VisualStyles;

namespace IxteVia;

/// <summary>What one lamp shows: the name, its colour, whether it is on, any problem,
/// whether it has the floor, and which model serves it.</summary>
internal sealed record RoomChip(string Name, Color Color, bool On, string? Problem, bool Speaking,
                                string Model);
