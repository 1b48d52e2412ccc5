using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Anthropic;
using Anthropic.Models.Messages;
using Checks;
using ClaudeSessions;
using ContextSummary;
using Fetch;
using Files;
using GlobalTags;
using Messages;
using Reminders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Board = RefereeBoards.Entry;
using MarkdownSegment = MarkdownDoc.Segment;
using Message = Messages.Message;
using Participant = Humans.Participant;
using ProjectInfo = ContextSummary.ProjectInfo;
using Step = StepStore.Entry;
using Tag = Tags.Tag;
using TickableTag = Ticks.TickableTag;

namespace IxteVia;

// Json source generation context: only the types Json is called on.
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<Check>), TypeInfoPropertyName = "CheckList")]
[JsonSerializable(typeof(List<ClaudeSessions.Entry>), TypeInfoPropertyName = "ClaudeSessionList")]
[JsonSerializable(typeof(List<Board>), TypeInfoPropertyName = "BoardList")]
[JsonSerializable(typeof(List<Step>), TypeInfoPropertyName = "StepTickList")]
[JsonSerializable(typeof(ClaudeSessions.Entry), TypeInfoPropertyName = "ClaudeSessionEntry")]
[JsonSerializable(typeof(Board), TypeInfoPropertyName = "BoardEntry")]
[JsonSerializable(typeof(List<Reminder>), TypeInfoPropertyName = "ReminderList")]
[JsonSerializable(typeof(List<ContextProposal>), TypeInfoPropertyName = "ProposalList")]
[JsonSerializable(typeof(List<IxteVia.Analysis.AnalysisResult>), TypeInfoPropertyName = "AnalysisList")]
[JsonSerializable(typeof(SavedRooms))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(string[]), TypeInfoPropertyName = "StringArray")]
sealed partial class ZenrilioJson : JsonSerializerContext;
