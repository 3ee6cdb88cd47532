using System;

namespace LanviTec.App.Models
{
    // Güncelleme ayarları: Velopack (UpdateService). Varsayılan AÇIK +
    // otomatik indirme KAPALI (bilgilendir, indirmeyi kullanıcı seçsin).
    public class UpdateSettings
    {
        /// <summary>
        /// Checks run by default. Downloads wait for the user because AutoDownloadEnabled is false.
        /// </summary>
        public bool AutoCheckEnabled { get; set; } = true;
        public bool AutoDownloadEnabled { get; set; } = false;
        /// <summary>
        /// Name of the update channel to query.
        /// </summary>
        public string Channel { get; set; } = "stable";

        // Son güncelleme denetiminin zamanı (UTC).
        public DateTime? LastCheckUtc { get; set; }

        /// <summary>Kullanıcının "bu sürümü atla" dediği sürüm; otomatik uyarı tekrarlanmaz.</summary>
        public string SkippedVersion { get; set; }

        /// <summary>Kullanıcı otomatik uyarıyı durdurmak için bu tarihe kadar erteleyebilir.</summary>
        public DateTime? RemindAfterUtc { get; set; }
    }
}
