using System.Text.Json.Serialization;

namespace IxteVia;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<RefereeBoards.Entry>), TypeInfoPropertyName = "BoardList")]
[JsonSerializable(typeof(List<StepStore.Entry>), TypeInfoPropertyName = "StepTickList")]
[JsonSerializable(typeof(RefereeBoards.Entry), TypeInfoPropertyName = "BoardEntry")]
[JsonSerializable(typeof(List<Reminders.Reminder>), TypeInfoPropertyName = "ReminderList")]
[JsonSerializable(typeof(List<Checks.Check>), TypeInfoPropertyName = "CheckList")]
[JsonSerializable(typeof(SavedRooms))]
[JsonSerializable(typeof(List<ClaudeSessions.Entry>), TypeInfoPropertyName = "ClaudeSessionList")]
[JsonSerializable(typeof(ClaudeSessions.Entry), TypeInfoPropertyName = "ClaudeSessionEntry")]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(List<ContextProposal>), TypeInfoPropertyName = "ProposalList")]
[JsonSerializable(typeof(List<IxteVia.Analysis.AnalysisResult>), TypeInfoPropertyName = "AnalysisList")]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(string[]), TypeInfoPropertyName = "StringArray")]
partial class ZenrilioJson : JsonSerializerContext;
