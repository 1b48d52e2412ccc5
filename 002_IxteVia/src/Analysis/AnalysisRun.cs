namespace IxteVia.Analysis;

using System.Threading;
using System.Threading.Tasks;

/// The whole feature is two jobs. Pick the answers out of the log and ask the judge for a verdict.
/// Both read the log and none of them writes to it, so the discussion does not know it happened.
///
/// This class does both, and everything the model is asked to see passes through it.
///
/// What it is trusted not to invent is the question, who said what, and the order the answers came in.
/// All three are read here, from the record, before a token has been spent. A verdict that names the
/// wrong author or credits #4 when #2 is what answered first would be worse than no verdict at all,
/// because it would arrive with the table from the real log underneath it.
public static class AnalysisRun
{
    /// What the scope actually points at in this log. Null when it resolved to nothing, which is a
    /// question and not an error.
    ///
    /// With separate rooms, the question is looked up in every room of the log and each room's
    /// answers to it are taken on their own.
    public static AnalysisSnapshot Snapshot(
        IReadOnlyList<ChatMessage> messages,
        AnalysisRequest request,
        bool separateRooms = false,
        Func<string, bool> rooms = null)
    {
        // Each id is the message's position in the whole log, taken before any filtering, so the
        // same answer keeps the same id whichever rooms or kinds are shown.
        var ids = MessageIds.For(messages);
        // Some screens analyse one room rather than the whole log. The ids do not change, so the
        // scores a person recorded a week ago still point at the right answer.
        var numbered = messages
            .Select((m, i) => (message: m, id: i, key: ids[i]))
            .Where(x => (rooms == null || rooms(x.message.Room)) && x.message.Kind is MessageKind.User or MessageKind.Agent)
            .ToList();

        // Both are set in every branch of the switch below, so nothing reads them unassigned.
        IReadOnlyList<string> prompts;
        List<(ChatMessage message, int id, string key)> chosen;

        switch (request.Scope)
        {
            case AnalysisScope.OpeningAnswers:
            {
                // With a QuestionId that matches no question, the default tuple comes back and the
                // null check below ends the run.
                var questions = numbered.Where(x => x.message.Kind == MessageKind.User).ToList();
                // The question asked for by id, or else the last question that got an answer.
                var question = request.QuestionId is { } wanted
                    ? questions.FirstOrDefault(q => q.key == wanted)
                    : questions.LastOrDefault(q => numbered.Any(x => x.id > q.id && x.message.Kind == MessageKind.Agent));
                // A default tuple has a null message, which is how "no such question" shows up
                // here.
                if (question.message == null) return null;

                // Every room that this question was put in, in the order its answers arrived, each
                // of them cut off where the next prompt begins.
                var pooled = (separateRooms
                        ? numbered
                            .GroupBy(x => x.message.Room)
                            .SelectMany(room =>
                            {
                                var inRoom = room.ToList();
                                // The copy of the question asked at or before the chosen one is
                                // preferred. A room that only asked it later still counts through
                                // the fallback below.
                                var asked = inRoom.LastOrDefault(x => x.message.Kind == MessageKind.User
                                                                    && x.message.Text == question.message.Text
                                                                    && x.id <= question.id);
                                if (asked.message == null)
                                    asked = inRoom.LastOrDefault(x => x.message.Kind == MessageKind.User
                                                                   && x.message.Text == question.message.Text);
                                // A room that never asked this exact text adds nothing, rather
                                // than contributing unrelated answers.
                                return asked.message != null
                                    ? RoomAnswers(inRoom, asked.id)
                                    : Enumerable.Empty<(ChatMessage message, int id, string key)>();
                            })
                            .OrderBy(x => x.id)
                            .ToList()
                        : RoomAnswers(numbered, question.id))
                    .GroupBy(x => x.message.Speaker, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                // The question goes first in the chosen keys, so the stored list starts with what
                // was asked.
                chosen = pooled.Prepend(question).ToList();
                prompts = new[] { question.message.Text };
                break;
            }
            case AnalysisScope.Selected:
            {
                // A null selection is treated as an empty set, and that leads to no answers and a
                // null snapshot.
                var wanted = new HashSet<string>(request.SelectedIds ?? Array.Empty<string>(), StringComparer.Ordinal);
                chosen = numbered.Where(x => wanted.Contains(x.key)).ToList();
                // The prompt goes out with the answers. Without it the judge is scoring fluency in a
                // vacuum.
                var asked = chosen.Where(x => x.message.Kind == MessageKind.User).Select(x => x.message.Text).ToList();
                // The check on chosen.Count keeps chosen[0] from being read when nothing matched.
                if (asked.Count == 0 && chosen.Count > 0)
                {
                    // This is the nearest question before the first selected message. It goes at
                    // the front so the keys stay in log order.
                    var last = numbered.LastOrDefault(x => x.message.Kind == MessageKind.User && x.id < chosen[0].id);
                    if (last.message != null) { asked.Add(last.message.Text); chosen.Insert(0, last); }
                }
                prompts = asked;
                break;
            }
            default:
                chosen = numbered;
                var across = numbered.Where(x => x.message.Kind == MessageKind.User).Select(x => x.message.Text);
                // Separate rooms often repeat one question word for word. Distinct keeps it from
                // being listed once per room.
                prompts = (separateRooms ? across.Distinct() : across).ToList();
                break;
        }

        // The same speaker twice in one block is one candidate. Two shares of a vote are not a vote.
        var answers = chosen
            .Where(x => x.message.Kind == MessageKind.Agent)
            .GroupBy(x => x.message.Speaker, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AnalysisAnswer(g.Key, request.Scope == AnalysisScope.OpeningAnswers
                ? g.First().message.Text
                : string.Join("\n\n", g.Select(x => $"#{x.id} {x.message.Text}"))))
            .ToList();

        // A scope with a question but no answers still comes back as null, so callers handle only
        // one empty case.
        if (answers.Count == 0) return null;
        return new AnalysisSnapshot(
            request.Scope,
            chosen.Select(x => x.key).ToList(),
            prompts,
            answers,
            answers.Select(a => a.Provider).ToList(),
            !separateRooms);
    }

    /// The answers that came after a question and before the next question in the list.
    internal static List<(ChatMessage message, int id, string key)> RoomAnswers(List<(ChatMessage message, int id, string key)> from, int asked)
    {
        // With no later question, the default id is 0. Since every answer has an id greater than
        // the question's, 0 reads as "no upper bound".
        var next = from.FirstOrDefault(x => x.message.Kind == MessageKind.User && x.id > asked).id;
        return from.Where(x => x.message.Kind == MessageKind.Agent
                            && x.id > asked
                            && (next == 0 || x.id < next))
                   .ToList();
    }

    /// Plan first, then run. The plan is what the user agrees to while there is still nothing in it,
    /// and the run has to agree with it afterwards, which is why they share the helpers below rather
    /// than each working the recommendation out on their own.
    public static AnalysisPlan Plan(Agent judge, AnalysisSnapshot snapshot, AnalysisRequest request,
                                    bool ceilingEnforced = false)
    {
        // This has to match the prompt RunAsync builds, or the estimate describes a different
        // request. The blinded labels may differ in length, so the size is close rather than
        // exact.
        var prompt = AnalysisPrompt.ForDiscussion(request.Scope == AnalysisScope.OpeningAnswers
            ? AnalysisPrompt.Build(snapshot.Prompts.FirstOrDefault() ?? "", snapshot.Answers, request.Type.Framing,
                request.Type.RequestsPoints, request.HideNames)
            : AnalysisPrompt.BuildAcrossRounds(snapshot.Prompts, snapshot.Answers, request.Type.Framing,
                request.Type.RequestsPoints, request.HideNames), snapshot.AnswersSawEachOther);
        // This assumes roughly four characters per token, so a 20,000-character prompt is counted
        // as 5,000 tokens.
        var estimated = prompt.Length / 4;
        return new AnalysisPlan(
            snapshot,
            Judge: judge.Name,
            JudgeTookPart: snapshot.Speakers.Contains(judge.Name, StringComparer.OrdinalIgnoreCase),
            Depth: request.Depth,
            Recommended: AnalysisDepths.Recommend(estimated, request.Type.MinDepth),
            EstimatedInputTokens: estimated,
            OutputCeiling: AnalysisDepths.OutputCeiling(request.Depth),
            CeilingEnforced: ceilingEnforced,
            SuggestExhaustive: AnalysisDepths.SuggestExhaustive(estimated),
            // Not priced here.
            EstimatedCostUsd: null);
    }

    /// Run it. The token cancels the judge's request; nothing is stored here.
    public static async Task<AnalysisResult> RunAsync(
        Agent judge, AnalysisSnapshot snapshot, AnalysisRequest request, string folder, CancellationToken cancel,
        Random random = null, string rerunOf = null)
    {
        // Blinding happens after the plan, so the labels are drawn fresh for each run and are only
        // known inside this call.
        var mapping = request.HideNames ? Blindfold.Apply(snapshot.Answers, random) : Blindfold.Mapping.Inactive;
        var sent = mapping.IsActive ? mapping.Answers : snapshot.Answers;

        // The scope decides what the candidates are, so it has to decide what the prompt says as well.
        var prompt = request.Scope == AnalysisScope.OpeningAnswers
            ? AnalysisPrompt.Build(snapshot.Prompts.FirstOrDefault() ?? "", sent, request.Type.Framing,
                request.Type.RequestsPoints, mapping.IsActive)
            : AnalysisPrompt.BuildAcrossRounds(snapshot.Prompts, sent, request.Type.Framing,
                request.Type.RequestsPoints, mapping.IsActive);
        var discussed = AnalysisPrompt.ForDiscussion(prompt, snapshot.AnswersSawEachOther);
        // Whatever AgentAccess grants, the judge is only asked to read. The verdict comes back as
        // text and is never applied to the log.
        var reply = await judge.Connector.AskAsync(discussed, folder, new AgentAccess(false, false, null, true), cancel);

        AnalysisVerdict verdict;
        // Only a parse failure that mentions being cut short is turned into the retry exception.
        // Any other format error propagates as it is.
        try { verdict = AnalysisVerdict.Parse(reply.Text); }
        catch (FormatException ex) when (ex.Message.Contains("cut short", StringComparison.Ordinal))
        {
            // Where there is somewhere to go, say so and turn the room up; where there is not,
            // say that instead.
            var higher = request.Depth == AnalysisDepth.Exhaustive ? (AnalysisDepth?)null : request.Depth + 1;
            // The next depth is carried on the exception so a caller can offer the rerun without
            // working the level out again.
            throw new AnalysisCutShortException(
                $"{judge.Name}'s verdict was cut off before it finished." +
                (higher.HasValue ? $" Running it again at {higher} gives it more room." : " It was already at the deepest setting.") +
                "\n\n" + ex.Message, higher);
        }

        // Labels are mapped back to real speakers before the verdict leaves this method, so no
        // stored result holds the blinded names.
        Blindfold.Reveal(verdict, mapping);

        // Whether the judge was one of the people it was scoring. Recorded rather than recomputed,
        // because it is a fact about what was in the room that night.
        var spoke = snapshot.Speakers.Contains(judge.Name, StringComparer.OrdinalIgnoreCase);
        // The id is the first 12 hex characters of a new Guid, so it is short enough to show in a
        // list.
        return new AnalysisResult(Guid.NewGuid().ToString("N")[..12], DateTime.Now, request, judge.Name, spoke,
            NamesHidden: mapping.IsActive,
            Snapshot: snapshot,
            Verdict: verdict,
            Usage: reply.Usage,
            RerunOf: rerunOf);
    }
}
