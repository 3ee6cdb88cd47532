/*
 * Holds one log record as six string properties, each starting as an empty string so a new record
 * never has null fields.
 */
namespace LanviTec.App
{
    public class AutoBannerLogEntry
    {
        public string TarihSaat { get; set; } = "";
        public string Kategori { get; set; } = "";

        public string YayindakiVideo { get; set; } = "";
        public string VideoDosyasi { get; set; } = "";

        public string BantReklam { get; set; } = "";
        public string BantReklamDosyasi { get; set; } = "";
    }
}
