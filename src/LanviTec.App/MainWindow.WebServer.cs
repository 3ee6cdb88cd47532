/*
 * Serves two jobs: it runs the web interface's "liste.*" playlist edit commands, and it runs the
 * separate web server process. For the commands, DispatchRemotePlaylistEdit picks a handler by
 * command name. A failure comes back as an error response. A success is written to the as-run
 * record and answered. Items arriving from the web are checked against a context of media roots
 * and KJ cards before use, and they are rewritten into a canonical form. For the server,
 * StartWebServer launches the executable unless the local port already answers, then attaches a
 * timer whose ticks relaunch it within a restart budget. StopWebServer stops that timer first and
 * then kills the process tree it owns.
 */
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Remote;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views;
using LanviTec.App.Views.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfDialog = Microsoft.Win32.OpenFileDialog;
using WpfFolderDialog = Microsoft.Win32.OpenFolderDialog;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRichtTextBox = System.Windows.Controls.RichTextBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using System.Data;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null on success and an error text otherwise. The special form "VAR:" plus the
        /// name means the file exists and overwriting was not requested; DispatchRemotePlaylistEdit
        /// turns that into its own message.
        /// </summary>
        private string RemotePlaylistSave(System.Text.Json.Nodes.JsonObject args)
        {
            if (_playlistItems.Count == 0)
            {
                return "Kaydedilecek yayın listesi boş.";
            }

            // A missing or null "ad" becomes an empty string after trimming, which the name check
            // below rejects.
            string ad = (args["ad"]?.GetValue<string>() ?? "").Trim();
            // Overwrite is on only when "uzerineYaz" is present and reads as a boolean true; a
            // missing value or one that does not parse as bool counts as false.
            bool uzerineYaz = args["uzerineYaz"] is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<bool>(out bool parsed) && parsed;
            // The name must be 1 to 120 characters, contain no character the file system forbids
            // in file names, and neither start nor end with a dot. For example ".yedek" and
            // "Sabah." are rejected, while "Sabah Yayını" passes.
            if (ad.Length == 0 || ad.Length > 120 || ad.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0
                || ad.StartsWith('.') || ad.EndsWith('.'))
            {
                return "Liste adı geçersiz (boş olamaz, \\ / : * ? \" < > | içeremez).";
            }

            try
            {
                // Because the name cannot contain path separators, the combined path always stays
                // directly inside the playlist folder, e.g. "Sabah" becomes "<folder>\Sabah.json".
                string path = System.IO.Path.Combine(GetPlaylistFolder(), ad + ".json");
                // The existence check comes before any serialization, so a declined overwrite
                // leaves the existing file untouched and returns the sentinel.
                if (System.IO.File.Exists(path) && !uzerineYaz)
                {
                    return "VAR:" + ad;
                }

                // The document holds the items in their current list order, each passed through
                // ClonePlaylistItem, stamped with local time.
                var belge = new SavedPlaylistDocument
                {
                    Name = ad,
                    CreatedAt = DateTime.Now,
                    Items = _playlistItems.Select(ClonePlaylistItem).ToList()
                };

                string json = System.Text.Json.JsonSerializer.Serialize(
                    belge,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // The write happens only after serialization has succeeded, so a serialization
                // exception never reaches the file.
                AtomicFile.WriteAllText(path, json, true);

                AppLog.Info($"Yayın listesi web'den kaydedildi: {ad}.json ({belge.Items.Count} öğe)");
                // The saved-playlist list is reloaded after the write so the new or overwritten
                // file is picked up.
                LoadSavedPlaylists();
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from the folder lookup, serialization or write is logged and
                // handed back as an error text that includes the exception message.
                AppLog.Error(ex, "Yayın listesi web'den kaydedilemedi.");
                return "Liste kaydedilemedi: " + ex.Message;
            }
        }

        /// <summary>Web'den gelen "liste.*" düzenleme komutlarını çalıştırır; tanınmayan komutta null döner.</summary>
        private ControlResponse DispatchRemotePlaylistEdit(ControlRequest r, System.Text.Json.Nodes.JsonObject args)
        {
            // Every case that falls through to the code after the switch assigns hata; the cases
            // that do not assign it return directly.
            string hata;
            object sonuc = null;
            switch (r.Komut)
            {
                // Item details answer immediately with success or error and skip the as-run write
                // below, unlike the other commands.
                case "liste.oge":
                    sonuc = RemotePlaylistItemDetails(args, out hata);
                    if (hata == null)
                        return ControlResponse.Basarili(r.Id, sonuc);
                    return ControlResponse.Hatali(r.Id, hata);
                case "liste.olanlari-sil":
                    // The counts from delete and paste go into the response only when the handler
                    // returned no error.
                    hata = RemotePlaylistDeleteSame(args, out int silinen);
                    sonuc = new { adet = silinen };
                    break;
                case "liste.yapistir":
                    hata = RemotePlaylistPaste(args, out int eklenen);
                    sonuc = new { adet = eklenen };
                    break;
                case "liste.oge-guncelle":
                    hata = RemotePlaylistUpdateItem(args);
                    break;
                case "liste.kaydet":
                    hata = RemotePlaylistSave(args);
                    // Turns the sentinel into a user message: "VAR:Sabah" gives Substring(4) =
                    // "Sabah", so the reply reads "\"Sabah\" adında bir liste zaten var.".
                    if (hata != null && hata.StartsWith("VAR:", StringComparison.Ordinal))
                        return ControlResponse.Hatali(r.Id, "\"" + hata.Substring(4) + "\" adında bir liste zaten var.");
                    break;
                // Null tells the caller this method did not recognise the command; it is distinct
                // from an error response.
                default:
                    return null;
            }

            // A failed command is answered here and never reaches the as-run record.
            if (hata != null)
                return ControlResponse.Hatali(r.Id, hata);

            // Builds the human-readable label for the as-run record; for paste, a "kes" flag of
            // true selects the move label instead of the copy label.
            string islem = r.Komut switch
            {
                "liste.olanlari-sil" => "Aynı olanları sil",
                "liste.yapistir" => args["kes"]?.GetValue<bool>() == true ? "Listede taşı (kes / yapıştır)" : "Listeye kopyala / yapıştır",
                "liste.oge-guncelle" => "Öğe ayarları",
                "liste.kaydet" => "Yayın listesini kaydet",
                _ => r.Komut
            };

            // Öğe ayarlarında kayda yalnız öğe referansı yazılır.
            System.Text.Json.Nodes.JsonObject kayitArgs = r.Komut != "liste.oge-guncelle"
                ? args
                : new System.Text.Json.Nodes.JsonObject { ["ref"] = args["ref"]?.DeepClone() };
            // Only successful commands reach this write, with the label, the possibly reduced
            // arguments and no extra data.
            WriteRemoteAsRun(r, islem, kayitArgs, null);
            // Update and save leave sonuc null, so they answer with the generic message object.
            return ControlResponse.Basarili(r.Id, sonuc ?? new { mesaj = "Tamam" });
        }

        /// <summary>Uzak öğe denetimi için medya köklerini ve KJ kartlarını toplar.</summary>
        private RemoteSanitizeContext CreateRemoteSanitizeContext()
        {
            // Media roots come from the root list plus the single root setting. Each is trimmed
            // and deduplicated without regard to case, so "D:\Medya", "d:\medya " and "D:\Medya"
            // yield one entry.
            var ctx = new RemoteSanitizeContext();
            // When settings are null, the list is empty and the appended value is null; the
            // whitespace check below skips it.
            foreach (string kok in (_appSettings?.MediaRootFolders ?? new List<string>()).Append(_appSettings?.MediaRootFolder))
            {
                if (!string.IsNullOrWhiteSpace(kok) && !ctx.MediaRoots.Contains(kok.Trim(), StringComparer.OrdinalIgnoreCase))
                    ctx.MediaRoots.Add(kok.Trim());
            }

            // Null cards are skipped. Cards with the same Id overwrite earlier ones in CardsById,
            // and every non-blank card source is added trimmed to CardSources.
            foreach (KjItem kart in _kjItems.Where(x => x != null))
            {
                if (!string.IsNullOrEmpty(kart.Id))
                    ctx.CardsById[kart.Id] = kart;
                if (!string.IsNullOrWhiteSpace(kart.Source))
                    ctx.CardSources.Add(kart.Source.Trim());
            }
            return ctx;
        }

        /// <summary>
        /// An item matches a kind if either its SourceType or its MediaType equals the kind,
        /// ignoring case. An item with MediaType "NDI" is therefore handled as ndi whatever its
        /// SourceType says.
        /// </summary>
        private static bool IsRemoteKind(PlaylistItem item, string kind)
        {
            return string.Equals(item.SourceType, kind, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.MediaType, kind, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A path passes only if it resolves under one of the media roots and the resolved file
        /// exists. An exception from the existence check counts as not allowed.
        /// </summary>
        private static bool IsRemoteMediaFileAllowed(string path, RemoteSanitizeContext ctx, out string fullPath, out string root)
        {
            if (!RemoteItemRules.IsUnderRoots(path, ctx.MediaRoots, out fullPath, out root))
                return false;
            try { return System.IO.File.Exists(fullPath); }
            catch { return false; }
        }

        /// <summary>Web'den gelen yayın listesi öğesini denetler ve düzeltir; hata varsa iletiyi döner.</summary>
        private string SanitizeRemotePlaylistItem(PlaylistItem item, RemoteSanitizeContext ctx)
        {
            // The label prefers the file name, then the title, and is used only in the live-source
            // error message.
            string etiket = !string.IsNullOrWhiteSpace(item.FileName) ? item.FileName : item.Title ?? "";
            // The source type is checked before any branching, so an unknown type is rejected even
            // if MediaType would match a branch.
            if (!RemoteItemRules.IsAllowedSourceType(item.SourceType))
                return "Geçersiz kaynak türü: \"" + item.SourceType + "\".";

            // For DeckLink items, the device number is parsed from SourceName and all kind fields
            // are rewritten to canonical values. A SourceName of "3" becomes SourceType and
            // MediaType "decklink", SourceName "3" and an empty FilePath.
            if (IsRemoteKind(item, "decklink"))
            {
                if (!RemoteItemRules.TryParseDecklinkDevice(item.SourceName, out int cihaz))
                    return "DeckLink cihaz numarası 1 ile 16 arasında olmalı.";
                item.SourceType = "decklink";
                item.MediaType = "decklink";
                item.SourceName = cihaz.ToString(CultureInfo.InvariantCulture);
                item.FilePath = "";
            }
            else if (IsRemoteKind(item, "ndi"))
            {
                // The live address prefers EngineName over SourceName; after passing the URI check
                // it is stored trimmed in EngineName and the file path is cleared.
                string adres = !string.IsNullOrWhiteSpace(item.EngineName) ? item.EngineName : item.SourceName;
                if (!RemoteItemRules.IsSafeLiveUri(adres))
                    return "Canlı kaynak adresi geçersiz ya da izinli değil: " + etiket;
                item.SourceType = "ndi";
                item.MediaType = "ndi";
                item.EngineName = adres.Trim();
                item.FilePath = "";
            }
            else
            {
                // Every other item is treated as a file. It needs a path that resolves inside a
                // media root and exists. Its FilePath is replaced by the resolved full path, and
                // EngineName is rebuilt from the root, so any EngineName sent by the client is
                // discarded.
                if (string.IsNullOrWhiteSpace(item.FilePath))
                    return "Dosya yolu olmayan öğe eklenemez.";
                if (!IsRemoteMediaFileAllowed(item.FilePath, ctx, out string tamYol, out string kok))
                {
                    // The error text separates network-share paths from local paths that are
                    // outside the roots or missing.
                    return RemoteItemRules.IsUncPath(item.FilePath)
                        ? "Ağ yolundaki dosya eklenemez (medya kökü dışında): " + item.FilePath
                        : "Dosya medya klasörlerinin içinde değil ya da bulunamadı: " + item.FilePath;
                }
                item.SourceType = "file";
                item.FilePath = tamYol;
                item.EngineName = BuildEngineName(kok, tamYol);
            }

            // A thumbnail on a network share outside the media roots is dropped rather than
            // failing the item; local thumbnail paths are left as they are.
            if (RemoteItemRules.IsUncPath(item.ThumbnailPath) && !RemoteItemRules.IsUnderRoots(item.ThumbnailPath, ctx.MediaRoots, out _, out _))
                item.ThumbnailPath = null;

            // Passing null as the second argument gives the LUT check no earlier state to compare
            // against.
            SanitizeRemoteVideoLut(item, null);

            // Null KJ entries are removed before counting, so the 40 limit applies to real entries
            // only; 41 non-null KJs fail, while 40 plus any number of nulls pass.
            var kjler = (item.MediaKjItems ?? new List<MediaKjItem>()).Where(x => x != null).ToList();
            if (kjler.Count > 40)
                return "Bir öğede en fazla 40 KJ olabilir.";
            // With no previous list, no KJ counts as unchanged. Web and stream sources must then
            // come from KJ cards, and image and video sources from cards or the media roots.
            string kjHata = SanitizeRemoteMediaKjItems(kjler, null, ctx);
            if (kjHata != null)
                return kjHata;
            // The item's KJ list is replaced only on success. Fields rewritten earlier in this
            // method stay rewritten even when a later check returns an error.
            item.MediaKjItems = kjler;
            return null;
        }

        /// <summary>Öğedeki KJ'leri denetler: önceki hâliyle aynı kaynak ya da KJ kartının kaynağı serbesttir, diğerleri türe göre denetlenir.</summary>
        private static string SanitizeRemoteMediaKjItems(List<MediaKjItem> kjler, IEnumerable<MediaKjItem> previous, RemoteSanitizeContext ctx)
        {
            // Earlier KJs are indexed by Id with ordinal comparison. Entries with a null or empty
            // Id are ignored, and for a duplicated Id the first one wins.
            var oncekiler = (previous ?? Enumerable.Empty<MediaKjItem>())
                .Where(x => x != null && !string.IsNullOrEmpty(x.Id))
                .GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (MediaKjItem kj in kjler)
            {
                // The type is trimmed and lower-cased before the lookup, so " Image " becomes
                // "image"; the normalized type and trimmed source are written back even if a later
                // check fails.
                string tur = (kj.Type ?? "").Trim().ToLowerInvariant();
                string ad = string.IsNullOrWhiteSpace(kj.Name) ? tur : kj.Name;
                if (!RemoteItemRules.MediaKjTypes.Contains(tur))
                    return "Geçersiz KJ türü: \"" + kj.Type + "\".";
                kj.Type = tur;
                kj.Source = (kj.Source ?? "").Trim();

                // The earlier version of a KJ is found only through a matching non-empty Id.
                MediaKjItem onceki = !string.IsNullOrEmpty(kj.Id) && oncekiler.TryGetValue(kj.Id, out MediaKjItem bulunan) ? bulunan : null;
                // Unchanged means the earlier version had the same source after trimming, ignoring
                // case; an unchanged source skips the allow-list checks below.
                bool degismedi = onceki != null && string.Equals((onceki.Source ?? "").Trim(), kj.Source, StringComparison.OrdinalIgnoreCase);
                // A source counts as coming from a card if the referenced card's trimmed source
                // matches, or if the source equals any collected card source.
                bool karttan = (!string.IsNullOrEmpty(kj.SourceKjId) && ctx.CardsById.TryGetValue(kj.SourceKjId, out KjItem kart)
                                && string.Equals((kart.Source ?? "").Trim(), kj.Source, StringComparison.OrdinalIgnoreCase))
                               || (kj.Source.Length > 0 && ctx.CardSources.Contains(kj.Source));

                switch (tur)
                {
                    // Camera KJs may leave the source empty; otherwise it must parse as a DeckLink
                    // device number.
                    case "camera":
                        if (kj.Source.Length > 0 && !RemoteItemRules.TryParseDecklinkDevice(kj.Source, out _))
                            return "\"" + ad + "\" KJ'sinin DeckLink cihaz numarası 1 ile 16 arasında olmalı.";
                        break;
                    // Template KJs get no exemption for empty, unchanged or card sources; the
                    // regex match alone decides.
                    case "sablon":
                        if (!RemoteTemplateIdRegex.IsMatch(kj.Source))
                            return "\"" + ad + "\" KJ'sinin şablon kimliği geçersiz.";
                        break;
                    // Web and stream sources get no URL check of their own. A non-empty one is
                    // accepted only if unchanged or taken from a KJ card.
                    case "web_page":
                    case "stream":
                        if (kj.Source.Length > 0 && !degismedi && !karttan)
                            return "\"" + ad + "\" KJ'sinin web adresi izinli değil (yalnızca KJ panelindeki kartların adresleri kullanılabilir).";
                        break;
                    // Image and video sources may also be any existing file inside the media
                    // roots, besides unchanged or card sources.
                    case "image":
                    case "video":
                        if (kj.Source.Length > 0 && !degismedi && !karttan && !IsRemoteMediaFileAllowed(kj.Source, ctx, out _, out _))
                            return "\"" + ad + "\" KJ'sinin dosyası izinli değil (KJ kartının ya da medya klasörlerindeki bir dosya olmalı).";
                        break;
                    // Live KJ sources additionally pass when the URI check accepts them.
                    case "ndi":
                        if (kj.Source.Length > 0 && !degismedi && !karttan && !RemoteItemRules.IsSafeLiveUri(kj.Source))
                            return "\"" + ad + "\" KJ'sinin canlı kaynak adresi geçersiz.";
                        break;
                }

                // A type accepted by MediaKjTypes with no case above passes without a source
                // check. Every KJ that reaches this point has its colour normalized against its
                // earlier version.
                SanitizeRemoteMediaKjColor(kj, onceki);
            }
            return null;
        }

        /// <summary>Web sunucusunun ortak ağa açık portu: önce çalışma ortamındaki geçersiz kılma, sonra ayardaki port, yoksa varsayılan.</summary>
        public int WebServerPort => LanviTec.App.Core.Runtime.RuntimeEnvironment.WebPortOverride ?? (_appSettings?.WebServer?.Port is int p && p > 1 && p < 65536 ? p : 8750);

        /// <summary>Programın konuştuğu, SADECE BU BİLGİSAYARA açık yerel web portu (ortak ağa açık porttan hemen önceki port).</summary>
        public int WebServerLocalPort => WebServerPort - 1;

        /// <summary>
        /// The override path is used only if that file exists. Otherwise the server executable is
        /// looked for in the web folder under the application base directory, and null means
        /// neither was found.
        /// </summary>
        static string FindWebServerExe()
        {
            var overridePath = LanviTec.App.Core.Runtime.RuntimeEnvironment.WebServerExeOverride;
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
                return overridePath;
            // Dağıtımda: programın yanındaki web\ klasöründe (AppContext.BaseDirectory).
            var inDist = Path.Combine(AppContext.BaseDirectory, "web", "LanviTec.Server.exe");
            return File.Exists(inDist) ? inDist : null;
        }

        /// <summary>
        /// The server is skipped only when Enabled is explicitly false; missing settings still
        /// start it.
        /// </summary>
        void StartWebServer()
        {
            if (_appSettings?.WebServer?.Enabled == false)
            {
                AppLog.Info("Web sunucusu ayarlarda kapalı.");
                return;
            }

            // Clearing the give-up flag and the restart history gives each start the full restart
            // budget again.
            _webServerGaveUp = false;
            _webServerRestarts.Clear();
            EnsureStudioShortcuts();

            // Zaten ayakta mı (başka bir selvabex penceresi başlatmış olabilir): yerel port yanıt veriyorsa kendimiz açmayız.
            if (!IsLocalWebPortAnswering())
                LaunchWebServerProcess();
            else
                AppLog.Info("Web sunucusu zaten çalışıyor (başka bir selvabex penceresi başlatmış); o kullanılacak.");

            // Removing the handler before adding it keeps repeated StartWebServer calls from
            // attaching it twice, which would fire two checks per tick.
            _webServerWatchTimer.Tick -= WebServerWatchTimer_Tick;
            _webServerWatchTimer.Tick += WebServerWatchTimer_Tick;
            _webServerWatchTimer.Start();
        }

        /// <summary>
        /// A missing executable sets the give-up flag, so the watch timer stops trying instead of
        /// failing on every tick.
        /// </summary>
        void LaunchWebServerProcess()
        {
            var exe = FindWebServerExe();
            if (exe == null)
            {
                AppLog.Warn("Web sunucusu programı bulunamadı (web\\LanviTec.Server.exe). Web arayüzü kullanılamayacak.");
                _webServerGaveUp = true;
                return;
            }

            try
            {
                // UseShellExecute must be false for the Environment changes below to be allowed at
                // start, and for output to stay hidden.
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each value as its own argument, so a data root path
                // containing spaces reaches the child intact. The public port and this process's
                // id follow.
                psi.ArgumentList.Add("--veri");
                psi.ArgumentList.Add(AppPaths.ProgramDataRoot);
                psi.ArgumentList.Add("--port");
                psi.ArgumentList.Add(WebServerPort.ToString());
                psi.ArgumentList.Add("--playout-pid");
                psi.ArgumentList.Add(Environment.ProcessId.ToString());
                // Test kurulumunda web sunucusu, canlı kurulumla ortak ağ portunda yarışmasın diye yalnız yerelde dinler;
                // ortak ağda test ayakta tutulmak istenirse SELVABEX_WEB_AG=1 ile açılır.
                bool testWebYerel = LanviTec.App.Core.Runtime.RuntimeEnvironment.IsTestInstance
                                     && Environment.GetEnvironmentVariable("SELVABEX_WEB_AG") != "1";
                // Ayarda "Sadece bu bilgisayardan" seçiliyse web sunucusu yalnız bu bilgisayara dinler.
                if (_appSettings?.WebServer?.OnlyThisComputer == true || testWebYerel)
                    psi.ArgumentList.Add("--yalniz-yerel");
                // Çocuk süreç kendi çalışma yolunu kendisi türetsin: SELVABEX_* ortam değişkenleri miras kalmasın.
                psi.Environment.Remove("SELVABEX_DATA_ROOT");
                // Removing these variables keeps an inherited data root or port override from
                // steering the child.
                psi.Environment.Remove("SELVABEX_WEB_PORT");
                // A start failure is only logged, without setting the give-up flag, so the next
                // timer tick tries again and counts against the budget.
                _webServerProcess = Process.Start(psi);
                AppLog.Info($"Web sunucusu başlatıldı: PID={_webServerProcess?.Id} port={WebServerPort} (yerel {WebServerLocalPort}).");
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Web sunucusu başlatılamadı.");
            }
        }

        /// <summary>
        /// On each tick nothing happens while closing, after giving up, or while the owned process
        /// is alive; an exception from HasExited counts as not running.
        /// </summary>
        void WebServerWatchTimer_Tick(object sender, EventArgs e)
        {
            if (_isClosingApp || _webServerGaveUp) return;
            bool running;
            try { running = _webServerProcess != null && !_webServerProcess.HasExited; }
            catch { running = false; }
            if (running) return;
            // Kendi başlattığımız süreç çıkmış: bu arada başka bir selvabex penceresi ayağa kaldırdıysa tekrar açılmaz
            // (çift web sunucusu); yerel port yanıt veriyorsa o kullanılır.
            if (IsLocalWebPortAnswering()) return;

            var now = DateTime.Now;
            // Launches are limited to five within a rolling five minutes. Suppose launches
            // happened at 10:00, 10:01, 10:02, 10:03 and 10:04. A failure at 10:04:30 finds five
            // entries and gives up. If that tick came at 10:05:30 instead, the 10:00 entry would
            // already be pruned, leaving four, and the launch would go ahead.
            _webServerRestarts.RemoveAll(t => now - t > TimeSpan.FromMinutes(5));
            if (_webServerRestarts.Count >= 5)
            {
                _webServerGaveUp = true;
                ShowAlarm("Web sunucusu tekrar tekrar kapandı; yeniden başlatma durduruldu. Yayın etkilenmez. Program Günlüğü ve data\\logs\\web-sunucu klasörüne bakın.", AlarmLevel.Warning);
                return;
            }
            // The time is recorded before launching, so launches that fail also use up the budget.
            _webServerRestarts.Add(now);
            AppLog.Warn("Web sunucusu çalışmıyor; yeniden başlatılıyor.");
            LaunchWebServerProcess();
        }

        /// <summary>
        /// Only a process this window started is killed, together with its child processes. A
        /// server found already running through the port probe is left alone, and the cleared
        /// reference makes later ticks see no owned process.
        /// </summary>
        void StopWebServer()
        {
            // Kapanışta sayacın süreci yeniden açmasını önce susturur.
            _webServerWatchTimer.Stop();
            try
            {
                if (_webServerProcess != null && !_webServerProcess.HasExited)
                    _webServerProcess.Kill(entireProcessTree: true);
            }
            catch (Exception ex) { AppLog.Warn(ex, "Web sunucusu kapatılamadı."); }
            _webServerProcess = null;
        }

        /// <summary>Yerel web portuna 400 ms içinde TCP bağlantısı kurulabiliyorsa web sunucusu ayakta sayılır.</summary>
        bool IsLocalWebPortAnswering()
        {
            // The probe returns true only if a loopback connection to the local port completes
            // within 400 ms. A connect that fails inside that window makes Wait throw, and the
            // catch returns false.
            try
            {
                // Yerel web portu, SADECE bu bilgisayara açık — bağlantı kendi makinemizden gider.
                using var tcp = new System.Net.Sockets.TcpClient();
                var conn = tcp.ConnectAsync("127.0.0.1", WebServerLocalPort);
                bool ok = conn.Wait(400) && tcp.Connected;
                // After a timeout the pending connect may still fail later; the faulted-only
                // continuation reads its exception so it does not surface as an unobserved task
                // exception.
                if (!ok) conn.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); // zaman aşımından kalan hatayı "gözlenmedi" ile patlatma
                return ok;
            }
            catch { return false; }
        }
        /// <summary>
        /// Opens the studio window with the "kj" key.
        /// </summary>
        void OpenKjStudioButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStudioWindow("kj");
        }

        /// <summary>
        /// Opens the studio window with the "medya" key.
        /// </summary>
        void OpenMediaManagerButton_Click(object sender, RoutedEventArgs e)
        {
            OpenStudioWindow("medya");
        }

        /// <summary>
        /// Shows the server state, the addresses to reach it and the local address, then offers to
        /// open a browser and to add a firewall rule.
        /// </summary>
        void WebAccessButton_Click(object sender, RoutedEventArgs e)
        {
            bool running = IsLocalWebPortAnswering();
            bool localOnly = _appSettings?.WebServer?.OnlyThisComputer == true;
            var addresses = new List<string>();
            try
            {
                addresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => $"https://{a.Address}:{WebServerPort}")
                    .Distinct()
                    .ToList();
            }
            catch { }

            // The network address list and the certificate note appear only when local-only is
            // off. The loopback http address on the local port is always shown.
            var result = AppMessageBox.Show(
                (running ? "Web sunucusu ÇALIŞIYOR." : "Web sunucusu şu an ÇALIŞMIYOR.")
                + "\n\n"
                + (localOnly
                    ? "Ayar: yalnızca bu bilgisayardan erişilir (ağa kapalı).\n"
                    : "Ağdaki bilgisayar ve telefonlardan bu adreslerden biriyle girilir:\n"
                      + (addresses.Count > 0 ? string.Join("\n", addresses.Select(a => "   " + a)) : "   (ağ bağlantısı bulunamadı)")
                      + "\n\nİlk girişte tarayıcı \"bağlantı gizli değil\" uyarısı verir: sertifika bu bilgisayara özeldir.\n"
                      + "\"Gelişmiş > Devam et\" ile bir kez onaylanır.\n")
                + $"\nBu bilgisayardan: http://127.0.0.1:{WebServerLocalPort}\n\n"
                + "Kullanıcı hesaplarını ve rolleri yönetici, web arayüzündeki YÖNETİM bölümünden verir.\n\n"
                + "Tarayıcıda açılsın mı?",
                "Web Erişimi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // The browser always opens the loopback address on the local port, whatever the
            // local-only setting.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Tarayıcıyı yerel web portuyla doğrudan aç.
                    Process.Start(new ProcessStartInfo($"http://127.0.0.1:{WebServerLocalPort}/") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ShowAlarm("Tarayıcı açılamadı: " + ex.Message, AlarmLevel.Warning);
                }
            }

            // Ağdan erişim açıkken güvenlik duvarında izin yoksa kullanıcıya eklemeyi önerir.
            if (!localOnly && !FirewallRuleExists())
            {
                // The firewall offer comes after the browser question whatever its answer. It is
                // made only when network access is on and no rule with the current name exists.
                if (AppMessageBox.Show(
                        "Ağdaki bilgisayarların bağlanabilmesi için Windows Güvenlik Duvarı'nda "
                        + $"TCP {WebServerPort} portuna izin verilmesi gerekiyor "
                        + "(yalnızca Özel ve Etki Alanı ağları).\n\n"
                        + "Şimdi eklensin mi? Windows yönetici onayı isteyecek.",
                        "Güvenlik Duvarı",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    AddFirewallRule();
                }
            }
        }

        /// <summary>
        /// The rule name contains the public port, so after a port change the check looks for a new
        /// name and does not find a rule made for the old port.
        /// </summary>
        string FirewallRuleName => $"selvabex Playout Web {WebServerPort}";

        /// <summary>
        /// netsh exits with code 0 when a rule of that name is found. Every case where the answer
        /// cannot be read counts as existing, so the user is not asked.
        /// </summary>
        bool FirewallRuleExists()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + FirewallRuleName + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                });
                if (process == null) return true;
                // Standard output is read to the end before waiting, so a full output pipe cannot
                // block netsh while this method waits on it.
                process.StandardOutput.ReadToEnd();
                // If netsh has not exited after 5 seconds, reading ExitCode throws, and the catch
                // below treats that as an existing rule.
                process.WaitForExit(5000);
                return process.ExitCode == 0;
            }
            catch
            {
                return true; // netsh okunamadıysa sormayı boşver
            }
        }

        /// <summary>Yönetici onayı (UAC) isteyerek Windows Güvenlik Duvarı'na gelen TCP izni ekler. Onay verilmezse sessizce çıkar.</summary>
        void AddFirewallRule()
        {
            // The "runas" verb requires UseShellExecute true and triggers the elevation prompt.
            // The rule allows inbound TCP on the public port for the private and domain profiles
            // only, and the method waits up to 15 seconds.
            try
            {
                var psi = new ProcessStartInfo(
                    "netsh",
                    $"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={WebServerPort} profile=private,domain")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var process = Process.Start(psi);
                process?.WaitForExit(15000);
                AppLog.Info("Güvenlik duvarı izni eklendi: " + FirewallRuleName);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Kullanıcı yönetici onayını (UAC) reddetti — sorun değil.
            }
            catch (Exception ex)
            {
                // Other failures, apart from a declined elevation prompt, raise a warning alarm
                // with the exception message.
                ShowAlarm("Güvenlik duvarı izni eklenemedi: " + ex.Message, AlarmLevel.Warning);
            }
        }

    }
}
