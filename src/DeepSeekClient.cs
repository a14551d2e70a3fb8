/*
 * Wraps one non-streaming DeepSeek chat-completion call. LoadApiKey reads the key from a file.
 * AskAsync posts the messages and returns the answer text together with the reasoning text, which
 * only reasoning mode fills in. A single static HttpClient with a five-minute timeout is reused
 * for every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HEALER
{
    /// <summary>DeepSeek chat-completions (주소 GlobalSetting.DeepSeekApiBase).</summary>
    public static class DeepSeekClient
    {
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>키 파일의 첫 줄. 파일이 없으면 null.</summary>
        public static string LoadApiKey(string path)
        {
            if (!File.Exists(path)) return null;
            // Reads the whole file, not just its first line, and trims surrounding whitespace and
            // newlines. An existing empty file yields an empty string.
            return File.ReadAllText(path, Encoding.UTF8).Trim();
        }

        /// <summary>messages({role, content}) 를 보내고 (decision = 답변 본문, reason = thinking 추론 내용) 을 돌려준다.</summary>
        public static async Task<(string decision, string reason)> AskAsync(string apiKey, List<object> messages, bool thinking, double temperature)
        {
            var req = new Dictionary<string, object>
            {
                ["model"] = thinking ? "deepseek-reasoner" : "deepseek-chat",
                ["messages"] = messages,
                ["stream"] = false,
            };
            if (!thinking) req["temperature"] = temperature;   // reasoner 는 temperature 를 받지 않는다

            // TrimEnd('/') stops a base ending in a slash from producing a double slash before
            // chat/completions.
            using (var msg = new HttpRequestMessage(HttpMethod.Post, GlobalSetting.DeepSeekApiBase.TrimEnd('/') + "/chat/completions"))
            {
                msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                msg.Content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
                using (HttpResponseMessage resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject o;
                    // The body is parsed before the status is checked so that an error reply's
                    // error.message can be quoted. A non-JSON body becomes an exception carrying
                    // the status code and the raw text.
                    try { o = JObject.Parse(json); }
                    catch (JsonException) { throw new Exception($"DeepSeek 응답 해석 실패 ({(int)resp.StatusCode}): {json}"); }
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception($"DeepSeek 오류 {(int)resp.StatusCode}: {(string)o.SelectToken("error.message") ?? json}");
                    JToken m = o.SelectToken("choices[0].message");
                    if (m == null) throw new Exception("DeepSeek 응답에 choices 가 없습니다: " + json);
                    // A null content or reasoning_content becomes an empty string, and both values
                    // are trimmed.
                    return (((string)m["content"] ?? "").Trim(), ((string)m["reasoning_content"] ?? "").Trim());
                }
            }
        }
    }
}
