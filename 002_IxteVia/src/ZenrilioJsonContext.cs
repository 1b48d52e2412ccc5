using System.Collections.Generic;
using System.Text.Json.Serialization;
using Checks;
using ClaudeSessions;
using RefereeBoards;
using Reminders;
using IxteVia.Analysis;

namespace IxteVia;

/// <summary>
/// Source-generated JSON context for the state-file stores. It avoids
/// reflection-based System.Text.Json and writes every store file indented.
/// string[] and SavedRooms are here because they are the other
/// serialized element types.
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
[JsonSerializable(typeof(List<AnalysisResult>), TypeInfoPropertyName = "AnalysisList")]
[JsonSerializable(typeof(SavedRooms))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(string[]), TypeInfoPropertyName = "StringArray")]
internal sealed partial class ZenrilioJson : JsonSerializerContext
{
}
