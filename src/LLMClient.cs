/*
 * Sends one OpenAI-compatible chat completion request per call: POST {apiBaseUrl}/chat/completions
 * with the system and user messages, max_tokens and temperature read from the settings. The reply
 * text comes back alone (GenerateAsync) or with whether the model stopped at the token limit
 * (GenerateWithMetadataAsync). Failures surface as exceptions whose messages
 * PrimerGameComponent.CategorizeError reads: "HTTP <code>", "empty content", "timed out".
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Verse;

namespace FictionPrimer
{
    public class LLMResult
    {
        public string Content;
        /// <summary>True when the model stopped at max_tokens (finish_reason "length").</summary>
        public bool Truncated;
    }

    public static class LLMClient
    {
        public static bool VerboseLogging = false;

        public static async Task<string> GenerateAsync(string systemPrompt, string userPrompt, FictionPrimerSettings settings, CancellationToken token)
        {
            var result = await GenerateWithMetadataAsync(systemPrompt, userPrompt, settings, token).ConfigureAwait(false);
            return result.Content;
        }

        public static async Task<LLMResult> GenerateWithMetadataAsync(string systemPrompt, string userPrompt, FictionPrimerSettings settings, CancellationToken token)
        {
            string url = (settings.apiBaseUrl ?? "").Trim().TrimEnd('/') + "/chat/completions";
            var body = new JObject
            {
                ["model"] = settings.model,
                ["messages"] = new JArray(
                    new JObject { ["role"] = "system", ["content"] = systemPrompt ?? "" },
                    new JObject { ["role"] = "user", ["content"] = userPrompt ?? "" }),
                ["max_tokens"] = settings.maxTokens,
                ["temperature"] = settings.temperature,
            };
            if (VerboseLogging)
                Log.Message($"[Fiction Primer] POST {url} model={settings.model} max_tokens={settings.maxTokens} user prompt {userPrompt?.Length ?? 0} chars");

            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.httpTimeoutSeconds) })
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // Local endpoints run without a key, so the header is sent only when one is set.
                if (!string.IsNullOrEmpty(settings.apiKey))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                HttpResponseMessage response;
                try
                {
                    response = await http.SendAsync(request, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException($"Request timed out after {settings.httpTimeoutSeconds} s");
                }
                catch (HttpRequestException e)
                {
                    // The inner message names the cause (refused connection, unknown host).
                    throw new InvalidOperationException(e.GetBaseException().Message, e);
                }

                using (response)
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    if (VerboseLogging)
                        Log.Message($"[Fiction Primer] HTTP {(int)response.StatusCode}, {text.Length} chars");
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {text}");

                    var choice = JObject.Parse(text)["choices"]?.First;
                    string content = (string)choice?["message"]?["content"];
                    if (string.IsNullOrWhiteSpace(content))
                        throw new InvalidOperationException("The model returned empty content.");
                    return new LLMResult { Content = content, Truncated = (string)choice["finish_reason"] == "length" };
                }
            }
        }
    }
}
