/*
 * Formats lifecycle, detection and audit messages as Discord markdown and sends each one as the
 * JSON body {"content": text} from a thread-pool task, so callers return at once and never see the
 * outcome.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace lornetro
{
    // Posts to the Discord webhook in Config.DiscordWebhookUrl, off the game thread; nothing is
    // posted while the URL is empty, and a failed post is only logged.
    internal static class Discord
    {
        /// <summary>
        /// One client is shared by all posts; a post slower than 10 s throws, and the catch below
        /// logs it.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        internal static void PostLifecycle(string text)
        {
            Post(text);
        }

        internal static void PostDetection(long ts, string name, string steamId, string type, string detail)
        {
            // <t:ts> is Discord's timestamp markup, shown in each reader's local time; it expects
            // Unix seconds.
            Post($"**Detection** — {name} ({steamId})\nType: {type}\nDetail: {detail}\nTime: <t:{ts}>");
        }

        internal static void PostAudit(long ts, string name, string steamId, string type, string detail, string outcome)
        {
            Post($"**Audit** — {name} ({steamId}) {outcome}\nType: {type}\nDetail: {detail}\nTime: <t:{ts}>");
        }

        private static void Post(string text)
        {
            // The URL is read on every post, so a changed URL applies from the next message.
            string url = Config.DiscordWebhookUrl?.Value;
            if (string.IsNullOrEmpty(url)) return;
            // Serializing rather than concatenating escapes quotes and newlines in the text.
            string json = JsonSerializer.Serialize(new { content = text });
            Task.Run(async () =>
            {
                try
                {
                    HttpResponseMessage resp = await _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode)
                        Plugin.Log.LogWarning($"[{Plugin.ModName}] Discord post failed: HTTP {(int)resp.StatusCode}.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[{Plugin.ModName}] Discord post failed: {e.Message}");
                }
            });
        }
    }
}
