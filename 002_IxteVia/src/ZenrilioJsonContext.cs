using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using IxteVia;
using IxteVia.Analysis;
using static IxteVia.Checks;
using static IxteVia.Reminders;

namespace IxteVia;

/// <summary>
/// The single serializer context for the server's own JSON: rooms, boards, checks, reminders,
/// proposals, the Claude-session lookup. A C# source generator writes the serialization code
/// at build time — no reflection at run time.
/// </summary>
/// <remarks>
/// Source-generated JSON context for the state-file stores. It avoids
/// reflection-based System.Text.Json and writes every store file indented.
/// string[] and SavedRooms are here because they are the other
/// serialized element types.
/// </remarks>
// Json source generation context: only the types Json is called on.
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
internal sealed partial class ZenrilioJson : JsonSerializerContext
{
        /// <summary>
        /// Creates a JSON array containing the specified string items.
        /// </summary>
        public static global::System.Text.Json.Nodes.JsonArray Strings(global::System.Collections.Generic.IEnumerable<string> items)
        {
            return new global::System.Text.Json.Nodes.JsonArray(global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Select(items, (i) => (global::System.Text.Json.Nodes.JsonNode)i)));
        }
}
