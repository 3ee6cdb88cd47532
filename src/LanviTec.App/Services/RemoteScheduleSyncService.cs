/*
 * Sends a playlist's timed items to an HTTP API as a JSON schedule and checks the reply. SyncAsync
 * skips the send when settings are disabled, and TestConnectionAsync sends a small test payload.
 * Both first run ValidateApiSettings, which can write defaults back into the settings, then POST
 * JSON with a token header and a client timeout of at least 5 seconds. Each item gets a start time
 * rounded to a ten-minute step, a playable duration and an end time. A reply counts as success
 * only with a 2xx status and a JSON body whose "ok" is true; otherwise an exception carrying the
 * API's error text is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LanviTec.App.Models;

namespace LanviTec.App.Services
{
    public class RemoteScheduleSyncService
    {
        /// <summary>
        /// Unlike SyncAsync, this runs even when settings.Enabled is false. It returns normally on
        /// success and throws on any failure.
        /// </summary>
        public async Task TestConnectionAsync(RemoteScheduleSyncSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            await TestApiConnectionAsync(settings);
        }

        private async Task TestApiConnectionAsync(RemoteScheduleSyncSettings settings)
        {
            ValidateApiSettings(settings);

            using var client = new System.Net.Http.HttpClient();
            // The timeout is never under 5 seconds: a setting of 3 gives 5, and 30 gives 30.
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, settings.ApiTimeoutSeconds));
            client.DefaultRequestHeaders.Add("X-SELVABEX-TOKEN", settings.ApiToken ?? "");

            // The test payload carries local server time with no offset, formatted to the second.
            var testPayload = new
            {
                action = "test",
                channel = settings.ChannelName ?? "selvabex",
                server_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            string json = JsonSerializer.Serialize(testPayload);
            using var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(settings.ApiUrl, content);
            string responseText = await response.Content.ReadAsStringAsync();

            // A non-2xx test reply is reported with its numeric status and the raw body.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("API bağlantı testi başarısız. HTTP " + (int)response.StatusCode + "\n\n" + responseText);
            }

            // A 2xx status alone is not accepted; the body must also pass IsSuccessfulApiResponse.
            if (!IsSuccessfulApiResponse(responseText))
            {
                throw new Exception("API cevap verdi fakat beklenen başarılı cevap alınamadı:\n\n" + responseText);
            }
        }

        /// <summary>
        /// Returns without sending anything when Enabled is false. A null playlist is still sent,
        /// as an empty schedule.
        /// </summary>
        public async Task SyncAsync(RemoteScheduleSyncSettings settings, IReadOnlyList<PlaylistItem> playlistItems)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            if (!settings.Enabled)
                return;

            await SyncApiJsonAsync(settings, playlistItems);
        }

        private async Task SyncApiJsonAsync(RemoteScheduleSyncSettings settings, IReadOnlyList<PlaylistItem> playlistItems)
        {
            ValidateApiSettings(settings);

            // A null list becomes empty, so the API receives count 0 and an empty items array
            // rather than no request.
            if (playlistItems == null)
                playlistItems = Array.Empty<PlaylistItem>();

            // NormalizeText also strips line breaks and tabs from the channel, and a name that
            // ends up blank falls back to the default.
            string channel = NormalizeText(settings.ChannelName);
            if (string.IsNullOrWhiteSpace(channel))
                channel = "selvabex";

            var liveNow = DateTime.Now;
            // Null items and items without a StartTime are dropped. The rest are ordered by start
            // time, and items with equal start times are ordered by SortOrder.
            var items = playlistItems
                .Where(x => x != null)
                .Where(x => x.StartTime.HasValue)
                .OrderBy(x => x.StartTime)
                .ThenBy(x => x.SortOrder)
                .Select(item =>
                {
                    var startTime = item.StartTime ?? liveNow;
                    // The raw start is sent as "start" and the rounded value as "scheduled". The
                    // end is measured from the rounded value.
                    var normalizedStart = RoundScheduleTimeLikePromo(startTime);
                    // Negative durations are clamped to 0, so end equals scheduled in that case.
                    var durationSeconds = GetPlayableDurationSeconds(item);
                    if (durationSeconds < 0)
                        durationSeconds = 0;

                    // Example: a start of 14:27:30 rounds to 14:30:00, and a duration of 90.5 s
                    // gives an end of 14:31:30.5, which is written as 14:31:30.
                    var endTime = normalizedStart.AddSeconds(durationSeconds);

                    // All text fields go through NormalizeText, so each value is a single trimmed
                    // line; is_live repeats the IsLiveSource test.
                    return new
                    {
                        id = NormalizeText(item.Id.ToString()),
                        order = item.SortOrder,
                        category = item.CategoryId,
                        category_name = NormalizeText(item.CategoryName),
                        group_title = NormalizeText(GetGroupTitle(item)),
                        title = NormalizeText(GetTitle(item)),
                        file_name = NormalizeText(item.FileName),

                        start = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        scheduled = normalizedStart.ToString("yyyy-MM-dd HH:mm:ss"),

                        end = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        duration_seconds = durationSeconds,
                        media_type = NormalizeText(item.MediaType.ToString()),
                        source_type = NormalizeText(item.SourceType),
                        is_live = IsLiveSource(item)
                    };
                })
                .Cast<object>()
                .ToList();

            // The count field always equals the number of items sent.
            var payload = new
            {
                action = "sync_schedule",
                channel = channel,
                updated_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                count = items.Count,
                items = items
            };

            // Anonymous-type property names are serialized as declared, so the snake_case keys
            // reach the API unchanged.
            string json = JsonSerializer.Serialize(
                payload,
                new JsonSerializerOptions { WriteIndented = false });

            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, settings.ApiTimeoutSeconds));
            client.DefaultRequestHeaders.Add("X-SELVABEX-TOKEN", settings.ApiToken ?? "");

            using var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(settings.ApiUrl, content);
            string responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Example message start: "HTTP 401 (Unauthorized)", followed by the error text
                // extracted from the body.
                throw new Exception(
                    "API gönderimi başarısız. HTTP " + (int)response.StatusCode + " (" + response.StatusCode + ")\n\n" +
                    GetApiErrorMessage(responseText));
            }

            if (!IsSuccessfulApiResponse(responseText))
            {
                throw new Exception("API isteği aldı fakat yayın akışını başarılı olarak kaydetmedi.\n\n" + GetApiErrorMessage(responseText));
            }
        }

        /// <summary>
        /// Returns true only when the root is a JSON object whose "ok" property is the literal true
        /// or a string that bool.TryParse reads as true, in any letter case. A number such as 1, a
        /// missing "ok", a non-object root or malformed JSON all yield false; the last two throw
        /// inside the try and are caught.
        /// </summary>
        private static bool IsSuccessfulApiResponse(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
                return false;

            try
            {
                using var doc = JsonDocument.Parse(responseText);
                if (!doc.RootElement.TryGetProperty("ok", out var ok))
                    return false;

                if (ok.ValueKind == JsonValueKind.True)
                    return true;

                if (ok.ValueKind == JsonValueKind.String && bool.TryParse(ok.GetString(), out var parsed))
                    return parsed;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries "error", "message" and "detail" in that order and returns the first non-blank
        /// string. If the root is not an object, or a matched value is not a string (GetString
        /// throws), the catch ends the search and the whole raw body is returned.
        /// </summary>
        private static string GetApiErrorMessage(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
                return "API boş cevap verdi.";

            try
            {
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                foreach (var property in new[] { "error", "message", "detail" })
                {
                    if (root.TryGetProperty(property, out var value))
                    {
                        var text = value.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                            return text;
                    }
                }
            }
            catch
            {
                // Düz metin cevabı olduğu gibi göster.
            }

            return responseText;
        }

        /// <summary>
        /// Truncates to a ten-minute step unless the minute's last digit is 8 or 9, in which case
        /// it rounds up; seconds are dropped. For example 14:23:59 becomes 14:20, 14:27 becomes
        /// 14:30, and 14:18 becomes 14:20.
        /// </summary>
        private DateTime RoundScheduleTimeLikePromo(DateTime time)
        {
            int minute = time.Minute;
            int roundedMinute = minute / 10 * 10;
            if (minute % 10 >= 8)
                roundedMinute += 10;

            // Starting from the top of the hour and adding minutes lets a result of 60 roll over
            // cleanly: 14:58 becomes 15:00, and 23:59 becomes 00:00 of the next day.
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0).AddMinutes(roundedMinute);
        }

        /// <summary>
        /// Besides validating, this writes back defaults into the caller's settings object: a blank
        /// channel becomes "selvabex" and timeouts below 5 seconds become 5.
        /// </summary>
        private void ValidateApiSettings(RemoteScheduleSyncSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.ApiUrl))
                throw new Exception("API adresi boş.");

            // The URL is trimmed for this check and must parse as an absolute URI.
            if (!Uri.TryCreate(settings.ApiUrl.Trim(), UriKind.Absolute, out Uri? uri))
                throw new Exception("API adresi geçerli değil.");

            // Any scheme other than http or https is rejected, ftp for example.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                throw new Exception("API adresi http veya https ile başlamalı.");

            if (string.IsNullOrWhiteSpace(settings.ApiToken))
                throw new Exception("API token boş.");

            if (string.IsNullOrWhiteSpace(settings.ChannelName))
                settings.ChannelName = "selvabex";

            if (settings.ApiTimeoutSeconds < 5)
                settings.ApiTimeoutSeconds = 5;
        }

        /// <summary>
        /// Order of precedence: a manual duration for live sources, then a trimmed media length,
        /// then the manual duration as a fallback when the length is unknown or 0. Example:
        /// DurationSeconds 600 with TrimStart 30 gives 570; adding TrimEnd 300 gives 270; TrimEnd
        /// 20 with TrimStart 30 ignores TrimEnd and gives 570.
        /// </summary>
        private double GetPlayableDurationSeconds(PlaylistItem? item)
        {
            if (item == null)
                return 0;

            // Canlı kaynaklarda playlist'teki ManualDurationSeconds değeri
            // planlanan yayın süresi olarak gönderilir.
            if (item.ManualDurationSeconds > 0 && IsLiveSource(item))
                return item.ManualDurationSeconds;

            double duration = item.DurationSeconds;

            // A trim window is used only when its end lies after its start; otherwise only the
            // start trim is subtracted from a known length.
            if (item.TrimEndSeconds > 0 && item.TrimEndSeconds > item.TrimStartSeconds)
                duration = item.TrimEndSeconds - item.TrimStartSeconds;
            else if (duration > 0 && item.TrimStartSeconds > 0)
                duration = duration - item.TrimStartSeconds;

            if (duration < 0)
                duration = 0;

            // Süre bilinmiyorsa manuel süreyi fallback olarak kullan.
            if (duration <= 0 && item.ManualDurationSeconds > 0)
                duration = item.ManualDurationSeconds;

            return duration;
        }

        /// <summary>
        /// Matches the trimmed, lower-cased SourceType against five live source names; a null item
        /// or null SourceType is not live.
        /// </summary>
        private bool IsLiveSource(PlaylistItem? item)
        {
            if (item == null)
                return false;

            string sourceType = item.SourceType?.Trim().ToLowerInvariant() ?? "";
            return sourceType == "decklink" ||
                   sourceType == "ndi" ||
                   sourceType == "camera" ||
                   sourceType == "web" ||
                   sourceType == "live";
        }

        /// <summary>
        /// Returns the first non-blank of DisplayGroupTitle, ParentFolderName and CategoryName,
        /// trimmed, or "" if all are blank.
        /// </summary>
        private string GetGroupTitle(PlaylistItem item)
        {
            if (item == null)
                return "";

            if (!string.IsNullOrWhiteSpace(item.DisplayGroupTitle))
                return item.DisplayGroupTitle.Trim();

            if (!string.IsNullOrWhiteSpace(item.ParentFolderName))
                return item.ParentFolderName.Trim();

            if (!string.IsNullOrWhiteSpace(item.CategoryName))
                return item.CategoryName.Trim();

            return "";
        }

        /// <summary>
        /// Returns the first non-blank of DisplayTitle, Title and FileName, trimmed, or "" if all
        /// are blank.
        /// </summary>
        private string GetTitle(PlaylistItem item)
        {
            if (item == null)
                return "";

            if (!string.IsNullOrWhiteSpace(item.DisplayTitle))
                return item.DisplayTitle.Trim();

            if (!string.IsNullOrWhiteSpace(item.Title))
                return item.Title.Trim();

            if (!string.IsNullOrWhiteSpace(item.FileName))
                return item.FileName.Trim();

            return "";
        }

        /// <summary>
        /// Each CR, LF and tab becomes one space before trimming, and inner runs are kept: "A\r\nB"
        /// becomes "A  B". Null or whitespace gives "".
        /// </summary>
        private string NormalizeText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ")
                .Trim();
        }
    }
}
