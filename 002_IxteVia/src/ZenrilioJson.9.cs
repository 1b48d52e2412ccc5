using IxteVia.Analysis;
using System.Text.Json.Serialization;

namespace IxteVia;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<Checks.Check>), TypeInfoPropertyName = nameof(CheckList))]
[JsonSerializable(typeof(List<ClaudeSessions.Entry>), TypeInfoPropertyName = nameof(ClaudeSessionList))]
[JsonSerializable(typeof(List<RefereeBoards.Entry>), TypeInfoPropertyName = nameof(BoardList))]
[JsonSerializable(typeof(List<StepStore.Entry>), TypeInfoPropertyName = nameof(StepTickList))]
[JsonSerializable(typeof(ClaudeSessions.Entry), TypeInfoPropertyName = nameof(ClaudeSessionEntry))]
[JsonSerializable(typeof(RefereeBoards.Entry), TypeInfoPropertyName = nameof(BoardEntry))]
[JsonSerializable(typeof(List<Reminders.Reminder>), TypeInfoPropertyName = nameof(ReminderList))]
[JsonSerializable(typeof(List<ContextProposal>), TypeInfoPropertyName = nameof(ProposalList))]
[JsonSerializable(typeof(List<AnalysisResult>), TypeInfoPropertyName = nameof(AnalysisList))]
[JsonSerializable(typeof(string[]), TypeInfoPropertyName = nameof(StringArray))]
[JsonSerializable(typeof(SavedRooms))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(string))]
internal sealed partial class ZenrilioJson : JsonSerializerContext;
