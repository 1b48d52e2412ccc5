namespace IxteVia
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Checks.Check>), TypeInfoPropertyName = "CheckList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::ClaudeSessions.Entry>), TypeInfoPropertyName = "ClaudeSessionList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::RefereeBoards.Entry>), TypeInfoPropertyName = "BoardList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::StepStore.Entry>), TypeInfoPropertyName = "StepTickList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ClaudeSessions.Entry), TypeInfoPropertyName = "ClaudeSessionEntry")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RefereeBoards.Entry), TypeInfoPropertyName = "BoardEntry")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Reminders.Reminder>), TypeInfoPropertyName = "ReminderList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::ContextProposal>), TypeInfoPropertyName = "ProposalList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::IxteVia.Analysis.AnalysisResult>), TypeInfoPropertyName = "AnalysisList")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SavedRooms))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string[]), TypeInfoPropertyName = "StringArray")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented=true)]
    internal sealed partial class ZenrilioJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
