// Stand-in for two outside HTTP hosts, on one listener (127.0.0.1:39191):
//  - the Telegram Bot API: POST /bot<token>/sendMessage (JSON or form body: chat_id, text), answered
//    like the real API; tokens accepted are those in telegram_tokens.txt, any other gets 401. Each
//    accepted message is appended to telegram_messages.txt in the data folder (one line:
//    time, message_id, bot, chat_id, text with line breaks written as \n).
//  - the DeepSeek chat-completions API: POST /chat/completions in the OpenAI shape. It cannot think:
//    the reply says it is a stand-in and only reports what it received (message counts, the last
//    user message's size and start); its decision is always "보류".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public sealed class HttpHosts
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TsvTable _tokens;
        private readonly object _fileLock = new object();
        public readonly string TelegramLog;

        public HttpHosts(string dir, int port)
        {
            _tokens = new TsvTable(dir, "telegram_tokens.txt", "token", "botId", "botName");
            TelegramLog = Path.GetFullPath(Path.Combine(dir, "telegram_messages.txt"));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "standin-http" }.Start();
        }

        public void Stop() { try { _listener.Stop(); _listener.Close(); } catch { } }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            int status; JObject body;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                if (path.StartsWith("/bot")) status = Telegram(path, ctx.Request.ContentType ?? "", text, ctx.Request.Url.Query, out body);
                else if (path.TrimEnd('/').EndsWith("/chat/completions")) status = DeepSeek(ctx.Request.Headers["Authorization"], text, out body);
                else { status = 404; body = new JObject { ["error"] = "not found: " + path }; }
            }
            catch (Exception ex) { status = 400; body = new JObject { ["error"] = ex.Message }; }
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        // ───── Telegram ─────
        private int Telegram(string path, string contentType, string text, string query, out JObject body)
        {
            // /bot<token>/<method>
            string rest = path.Substring(4);
            int slash = rest.IndexOf('/');
            string token = slash < 0 ? rest : rest.Substring(0, slash), method = slash < 0 ? "" : rest.Substring(slash + 1);
            var bot = _tokens.Rows.FirstOrDefault(r => r["token"] == Uri.UnescapeDataString(token));
            if (bot == null) return TgError(401, "Unauthorized", out body);
            if (method != "sendMessage") return TgError(404, "Not Found", out body);

            var p = contentType.Contains("json") && text.Trim().Length > 0 ? Json(text) : Form(text + "&" + query.TrimStart('?'));
            string chat = (string)p["chat_id"] ?? "", msg = (string)p["text"] ?? "";
            if (chat.Trim().Length == 0) return TgError(400, "Bad Request: chat_id is empty", out body);
            if (msg.Trim().Length == 0) return TgError(400, "Bad Request: message text is empty", out body);
            if (msg.Length > 4096) return TgError(400, "Bad Request: message is too long", out body);

            bool named = chat.StartsWith("@");
            // Any numeric chat_id is accepted here, while the real Bot API answers 400 "Bad
            // Request: chat not found" for a chat the bot cannot reach. No chat is actually looked
            // up.
            if (!named && !long.TryParse(chat, out _)) return TgError(400, "Bad Request: chat not found", out body);

            int messageId;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (_fileLock)
            {
                messageId = File.Exists(TelegramLog) ? File.ReadAllLines(TelegramLog, Encoding.UTF8).Length + 1 : 1;
                File.AppendAllText(TelegramLog, string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), messageId, bot["botName"], chat,
                    msg.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n").Replace("\t", " ")) + "\n", new UTF8Encoding(false));
            }
            // For an @username the stub makes up the id from the name's string hash and always
            // calls the chat a channel. The real API resolves the username to that chat's own id
            // and type. String hashes are randomized per process on .NET Core, so on that runtime
            // this id can differ between runs.
            var chatObj = new JObject
            {
                ["id"] = named ? -1000000000000L - Math.Abs((long)chat.GetHashCode()) : long.Parse(chat),
                ["type"] = named || chat.StartsWith("-100") ? "channel" : chat.StartsWith("-") ? "group" : "private"
            };
            if (named) { chatObj["title"] = chat.Substring(1); chatObj["username"] = chat.Substring(1); }
            body = new JObject
            {
                ["ok"] = true,
                ["result"] = new JObject
                {
                    ["message_id"] = messageId,
                    ["from"] = new JObject { ["id"] = long.Parse(bot["botId"]), ["is_bot"] = true, ["first_name"] = bot["botName"], ["username"] = bot["botName"] },
                    ["chat"] = chatObj,
                    ["date"] = now,
                    ["text"] = msg
                }
            };
            return 200;
        }

        /// <summary>JSON 읽기 — 날짜처럼 보이는 문자열도 문자열 그대로 둔다.</summary>
        internal static JObject Json(string s) => JObject.Load(new JsonTextReader(new StringReader(s)) { DateParseHandling = DateParseHandling.None });

        private static int TgError(int code, string description, out JObject body)
        {
            body = new JObject { ["ok"] = false, ["error_code"] = code, ["description"] = description };
            return code;
        }

        private static JObject Form(string s)
        {
            var o = new JObject();
            foreach (string kv in s.Split('&'))
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                o[Uri.UnescapeDataString(kv.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
            }
            return o;
        }

        // ───── DeepSeek ─────
        private static int DeepSeek(string auth, string text, out JObject body)
        {
            // Any non-empty Bearer key passes, whereas the real DeepSeek API answers with this 401
            // for a key it does not know.
            if (string.IsNullOrWhiteSpace(auth) || !auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
                return DsError(401, "Authentication Fails, Your api key is invalid", "authentication_error", out body);
            var req = Json(text);
            var messages = req["messages"] as JArray;
            if (messages == null || messages.Count == 0)
                return DsError(400, "messages: field required", "invalid_request_error", out body);

            string model = (string)req["model"] ?? "deepseek-chat";
            bool thinking = model.Contains("reasoner") || (string)req["thinking"]?["type"] == "enabled";
            var roles = messages.GroupBy(m => (string)m["role"] ?? "?").Select(g => $"{g.Key} {g.Count()}");
            string last = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"] ?? "";
            int lineCount = last.Length == 0 ? 0 : last.Split('\n').Length;
            string head = last.Replace("\r", "").Replace('\n', ' ');
            if (head.Length > 40) head = head.Substring(0, 40) + "…";
            string reason = $"DeepSeek stand-in 응답입니다(판단하지 않음). 받은 메시지 {messages.Count}개({string.Join(", ", roles)}), "
                          + $"마지막 user 메시지 {last.Length}자 {lineCount}줄: 「{head}」";
            string content = "판정: 보류\n사유: " + reason;
            // These usage figures count UTF-16 characters of the message contents, not tokens as
            // the real API's usage does.
            int promptTokens = messages.Sum(m => ((string)m["content"] ?? "").Length), completionTokens = content.Length;

            var message = new JObject { ["role"] = "assistant", ["content"] = content };
            if (thinking) message["reasoning_content"] = "stand-in: 추론 없음. " + reason;
            body = new JObject
            {
                ["id"] = "standin-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }),
                ["usage"] = new JObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens }
            };
            return 200;
        }

        private static int DsError(int code, string message, string type, out JObject body)
        {
            body = new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = type, ["param"] = null, ["code"] = "invalid_request_error" } };
            return code;
        }
    }
}
