using System.Collections.Generic;
using System.Text.Json.Serialization;
using Checks;
using Reminders;
using IxteVia;
using IxteVia.Analysis;

namespace IxteVia;

/// <summary>
/// The single serializer context for the server's own JSON: rooms, boards, checks, reminders,
/// proposals, the Claude-session lookup. A C# source generator writes the serialization code
/// at build time — no reflection at run time.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<Check>), TypeInfoPropertyName = "CheckList")]
[JsonSerializable(typeof(List<ClaudeSessions.Entry>), TypeInfoPropertyName = "ClaudeSessionList")]
[JsonSerializable(typeof(List<RefereeBoards.Entry>), TypeInfoPropertyName = "BoardList")]
[JsonSerializable(typeof(List<StepStore.Entry>), TypeInfoPropertyName = "StepTickList")]
[JsonSerializable(typeof(ClaudeSessions.Entry), TypeInfoPropertyName = "ClaudeSessionEntry")]
[JsonSerializable(typeof(RefereeBoards.Entry), TypeInfoPropertyName = "BoardEntry")]
[JsonSerializable(typeof(List<Reminder>), TypeInfoPropertyName = "ReminderList")]
[JsonSerializable(typeof(List<ContextProposal>), TypeInfoPropertyName = "ProposalList")]
// The board's model-comparison runs: AnalysisResult.Snapshot/Verdict/Usage/RerunOf.
[JsonSerializable(typeof(List<AnalysisResult>), TypeInfoPropertyName = "AnalysisList")]
// SavedRooms.Rooms — typed, no reflection.
[JsonSerializable(typeof(SavedRooms))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(string[]), TypeInfoPropertyName = "StringArray")]
internal sealed partial class ZenrilioJson : JsonSerializerContext;
