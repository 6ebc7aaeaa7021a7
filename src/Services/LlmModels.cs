using System.Collections.Generic;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Represents a request to an LLM API.
    /// </summary>
    public class LlmRequest
    {
        /// <summary>
        /// The LLM model to use (e.g., "gpt-4o", "claude-3-5-sonnet").
        /// </summary>
        public string Model { get; set; } = "gpt-4o";

        /// <summary>
        /// System prompt defining the AI's role and context.
        /// </summary>
        public string SystemPrompt { get; set; } = "";

        /// <summary>
        /// User prompt/question to send to the AI.
        /// </summary>
        public string UserPrompt { get; set; } = "";

        /// <summary>
        /// List of image data (byte arrays) to include with the request.
        /// </summary>
        public List<byte[]>? Images { get; set; }

        /// <summary>
        /// Maximum number of tokens in the response.
        /// </summary>
        public int MaxTokens { get; set; } = 500;

        /// <summary>
        /// Temperature controlling response randomness (0.0 to 2.0).
        /// </summary>
        public float Temperature { get; set; } = 0.3f;
    }

    /// <summary>
    /// Represents a response from an LLM API.
    /// </summary>
    public class LlmResponse
    {
        /// <summary>
        /// Indicates whether the request was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The generated text response from the AI.
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        /// Error message if the request failed.
        /// </summary>
        public string? Error { get; set; }

        /// <summary>
        /// Creates a successful response.
        /// </summary>
        public static LlmResponse Ok(string content) =>
            new LlmResponse { Success = true, Content = content };

        /// <summary>
        /// Creates a failed response with an error message.
        /// </summary>
        public static LlmResponse Fail(string error) =>
            new LlmResponse { Success = false, Error = error };
    }
}
