using System;

namespace LanviTec.App.Models
{
    /// <summary>
    /// Settings for pushing the daily schedule to a web service. Enabled only gates automatic sync;
    /// a manual send ignores it.
    /// </summary>
    public class RemoteScheduleSyncSettings
    {
        /// <summary>Otomatik TV/web sync aktif mi? Manuel gönderim her zaman çalışır.</summary>
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Senkronizasyon modu:
        /// api_json: Tek HTTPS isteğiyle günlük playlist JSON'u gönder.
        /// </summary>
        public string SyncMode { get; set; } = "api_json";

        /// <summary>
        /// An empty URL is the default, so a send has no target until this is configured.
        /// </summary>
        public string ApiUrl { get; set; } = "";

        /// <summary>
        /// Sunucuyla ortak gönderme sırrı.
        /// </summary>
        public string ApiToken { get; set; } = "";

        /// <summary>
        /// Timeout for one request, in seconds.
        /// </summary>
        public int ApiTimeoutSeconds { get; set; } = 15;

        /// <summary>
        /// Gönderilen playlist kayıtlarında kullanılan kanal adı.
        /// </summary>
        public string ChannelName { get; set; } = "selvabex";

        /// <summary>Gönderilecek program ufku (gün). Varsayılan 7.</summary>
        public int SendDaysAhead { get; set; } = 7;

        /// <summary>Oynatma listesinde değişiklik olduktan kaç saniye sonra sync başlasın.</summary>
        public int SyncDelaySeconds { get; set; } = 10;

        /// <summary>
        /// DateTime.MinValue marks that no sync has happened yet.
        /// </summary>
        public DateTime LastSyncTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Empty when the last attempt succeeded or none has run.
        /// </summary>
        public string LastError { get; set; } = "";
    }
}
