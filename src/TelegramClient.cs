/*
 * Sends text to a Telegram chat through the Bot API sendMessage call and logs every outcome to the
 * telegram log. The fire-and-forget path checks the stored settings, then runs the detailed send
 * on a pool task so callers never wait or see exceptions.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HEALER
{
    /// <summary>텔레그램 전송 결과.</summary>
    public class TelegramSendResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Telegram Bot API sendMessage (주소 GlobalSetting.TelegramApiBase, 토큰/채널 GlobalSetting).</summary>
    public static class TelegramClient
    {
        /// <summary>
        /// One shared client for all sends; a send slower than 20 seconds throws, and the
        /// fire-and-forget path catches and logs that.
        /// </summary>
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// True only when both the token and the channel are non-blank.
        /// </summary>
        public static bool HasConfig =>
            !string.IsNullOrWhiteSpace(GlobalSetting.TelegramBotToken) && !string.IsNullOrWhiteSpace(GlobalSetting.TelegramChannel);

        /// <summary>저장된 토큰/채널로 보내고 기다리지 않는다. 결과는 telegram 로그.</summary>
        public static void SendMessageFireAndForget(string text)
        {
            if (!HasConfig) return;
            // Trimmed and copied before the task starts, so a settings change during the send does
            // not affect it.
            string token = GlobalSetting.TelegramBotToken.Trim(), channel = GlobalSetting.TelegramChannel.Trim();
            Task.Run(async () =>
            {
                try { await SendDetailedAsync(token, channel, text).ConfigureAwait(false); }
                catch (Exception ex) { MyLog.Write("telegram", "예외: " + ex.Message); }
            });
        }

        /// <summary>POST {base}/bot{token}/sendMessage — 응답의 ok / error_code / description 을 돌려준다.</summary>
        public static async Task<TelegramSendResult> SendDetailedAsync(string token, string channel, string text)
        {
            // 채널명은 '@이름', 숫자 chat id 는 그대로
            string chatId = channel.StartsWith("@") || long.TryParse(channel, out _) ? channel : "@" + channel;
            // A trailing slash on the base address is removed, so the path never has a double
            // slash.
            string url = GlobalSetting.TelegramApiBase.TrimEnd('/') + "/bot" + token + "/sendMessage";
            string body = JsonConvert.SerializeObject(new { chat_id = chatId, text = text });
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage resp = await _http.PostAsync(url, content).ConfigureAwait(false))
            {
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Starts from the HTTP status and reason phrase, so those are what is returned if
                // the body is not JSON.
                var r = new TelegramSendResult { StatusCode = (int)resp.StatusCode, Ok = false, Description = resp.ReasonPhrase };
                try
                {
                    JObject o = JObject.Parse(json);
                    // Success needs both a 2xx status and "ok": true in the body; the API's own
                    // error_code and description then replace the HTTP values.
                    r.Ok = resp.IsSuccessStatusCode && (bool?)o["ok"] == true;
                    if (o["error_code"] != null) r.StatusCode = (int)o["error_code"];
                    if (o["description"] != null) r.Description = (string)o["description"];
                }
                catch (JsonException) { }
                // Newlines are flattened to spaces so each send stays one log line.
                MyLog.Write("telegram", (r.Ok ? "OK " : "FAIL " + r.StatusCode + " " + r.Description + " ") + chatId + " " + text.Replace("\n", " "));
                return r;
            }
        }
    }
}
