namespace PigViewAnalytics.Core.Services;

/// <summary>
/// A chat-completion client of a large language model, used for the AI report summaries.
/// </summary>
public interface ILlmClient
{
    Task<LlmResponse> CompleteChatAsync(LlmRequest request, CancellationToken cancellationToken);
}
