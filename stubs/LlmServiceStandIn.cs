// Stand-in for the LLM service (a hosted chat-completion API) that writes the report's AI summaries.
// That service cannot be reached from these machines. This client answers from the request it is
// given: it names the section the prompt asks about and repeats the figures of the prompt's data
// lines, so a report shows which data reached each summary. It writes no analysis of its own.
using System.Text.RegularExpressions;
using PigViewAnalytics.Core.Services;

namespace PigViewAnalytics.Stubs;

public class LlmServiceStandIn : ILlmClient
{
    public Task<LlmResponse> CompleteChatAsync(LlmRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var lines = request.UserPrompt.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
            return Task.FromResult(LlmResponse.Fail("Empty prompt"));

        var figures = lines.Skip(1).Where(l => Regex.IsMatch(l, @"\d") && !l.StartsWith('-')).Take(4).ToList();
        var reply = $"Stand-in summary. Request: {lines[0]}";
        if (figures.Count > 0)
            reply += $" Figures given: {string.Join("; ", figures)}.";
        if (request.Images?.Count > 0)
            reply += $" Charts received: {request.Images.Count}.";
        return Task.FromResult(LlmResponse.Ok(reply));
    }
}
