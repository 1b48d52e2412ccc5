using System.Text.Json.Serialization;
using ClaudeSessions;
using Checks;
using RefereeBoards;
using StepStore;
using Reminders;
using IxteVia.Analysis;

namespace IxteVia;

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
internal sealed partial class ZenrilioJson : JsonSerializerContext;
