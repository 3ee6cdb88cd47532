namespace LanviTec.App.Models
{
    /// <summary>
    /// Per-user layout preferences. Every default leaves the interface at its normal size and
    /// behaviour.
    /// </summary>
    public class UiCustomizationSettings
    {
        /// <summary>Yönetim arayüzünü daha sıkıştırılmış gösterir.</summary>
        public bool CompactMode { get; set; } = false;

        /// <summary>Ana ekranda ve monitör listelerinde saat alanlarını milisaniye ile gösterir.</summary>
        public bool ShowMilliseconds { get; set; } = true;

        /// <summary>
        /// Monitör önizleme sesi gecikmesi (ms).
        /// </summary>
        public int MonitorAudioDelayMs { get; set; } = 0;

        /// <summary>Ana ekran yazı ölçeği. 1.0 normal.</summary>
        public double MainFontScale { get; set; } = 1.0;

        /// <summary>Kaynak kütüphanesi kart ölçeği. 1.0 normal.</summary>
        public double MediaCardScale { get; set; } = 1.0;

        /// <summary>Yayın Sırası satır yüksekliği.</summary>
        public double PlaylistRowHeight { get; set; } = 48;
    }
}
