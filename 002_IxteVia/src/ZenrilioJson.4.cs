using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Checks;
using Reminders;

namespace IxteVia;

/// <summary>
/// Source-generated JSON serialization context for Zenrilio.
/// Provides AOT-compatible serialization for all DTOs used in API endpoints.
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
[JsonSerializable(typeof(List<IxteVia.Analysis.AnalysisResult>), TypeInfoPropertyName = "AnalysisList")]
[JsonSerializable(typeof(SavedRooms))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(string[]), TypeInfoPropertyName = "StringArray")]
internal sealed partial class ZenrilioJson : JsonSerializerContext
{
}
