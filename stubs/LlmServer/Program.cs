/*
 * Stand-in for the language-model provider (not a language model): a small OpenAI-compatible
 * chat-completions server on 127.0.0.1. It writes its reply from the request itself, turning the
 * names and "Key: value" facts of the user message into sentences, cuts the reply at max_tokens
 * words (finish_reason "length", else "stop") and adds an EPITAPH line when the system prompt asks
 * for one.
 * Usage: mono LlmServer.exe <port> [api-key]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LlmServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5005;
            string key = args.Length > 1 ? args[1] : null;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"LlmServer listening on http://127.0.0.1:{port}/v1");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx, key); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Handle(HttpListenerContext ctx, string key)
        {
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath.TrimEnd('/') != "/v1/chat/completions")
            { Send(ctx, 404, Error("not found")); return; }
            // With no key given, every request is accepted whatever its header, unlike the OpenAI
            // API, which refuses requests without a valid key.
            if (key != null && ctx.Request.Headers["Authorization"] != "Bearer " + key)
            { Send(ctx, 401, Error("invalid api key")); return; }
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            JArray messages;
            int maxTokens;
            try
            {
                var req = JObject.Parse(body);
                messages = req["messages"] as JArray;
                // The model and temperature fields are never read, unlike the OpenAI API, which
                // uses them to choose the model and the sampling.
                maxTokens = (int?)req["max_tokens"] ?? 1000;
            }
            catch (JsonException) { Send(ctx, 400, Error("malformed JSON body")); return; }
            if (messages == null || messages.Count == 0) { Send(ctx, 400, Error("messages is required")); return; }

            string system = string.Join("\n", messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]));
            string user = string.Join("\n", messages.Where(m => (string)m["role"] == "user").Select(m => (string)m["content"]));
            var (text, truncated) = Cut(Compose(system, user), maxTokens);
            var reply = new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = text },
                    ["finish_reason"] = truncated ? "length" : "stop",
                }),
            };
            Send(ctx, 200, reply);
        }

        /// <summary>One sentence per fact of the brief, told of the first name in it.</summary>
        public static string Compose(string system, string user)
        {
            var facts = new List<(string key, string value)>();
            var names = new List<string>();
            foreach (var line in user.Split('\n'))
            {
                var m = Regex.Match(line.Trim(), @"^([A-Z][A-Za-z' ()-]{1,40}):\s*(.+)$");
                if (!m.Success) continue;
                string k = m.Groups[1].Value.Trim(), v = m.Groups[2].Value.Trim();
                if (k.StartsWith("Name")) names.Add(Regex.Replace(v, @"^.*'(.+)'.*$", "$1"));
                else facts.Add((k.ToLowerInvariant(), v));
            }
            if (names.Count == 0 && user.Trim().Length > 0) names.Add("the speaker");
            string who = names.Count > 0 ? "<name>" + names[0] + "</name>" : "Someone";
            var sb = new StringBuilder();
            sb.Append(who + " paused where the day had brought them. ");
            if (names.Count > 1) sb.Append("Beside them were " + string.Join(" and ", names.Skip(1).Select(n => "<name>" + n + "</name>")) + ". ");
            foreach (var (k, v) in facts)
                sb.Append($"The {k} was {v.TrimEnd('.')}, and {who} took it in. ");
            if (facts.Count == 0 && user.Trim().Length > 0) sb.Append("They answered: " + user.Trim().Split('\n')[0].TrimEnd('.') + ". ");
            string text = sb.ToString().Trim();
            if (system.IndexOf("EPITAPH:", StringComparison.OrdinalIgnoreCase) >= 0 && names.Count > 0)
                text += "\n\nEPITAPH: " + names[0] + ", remembered by those who stayed.";
            return text;
        }

        /// <summary>Keeps at most maxWords words; true when words were dropped.</summary>
        public static (string text, bool truncated) Cut(string text, int maxWords)
        {
            var words = Regex.Split(text, @"(?<=\s)");
            if (words.Length <= maxWords) return (text, false);
            return (string.Concat(words.Take(Math.Max(maxWords, 0))).TrimEnd(), true);
        }

        private static JObject Error(string message) => new JObject { ["error"] = new JObject { ["message"] = message } };

        private static void Send(HttpListenerContext ctx, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
