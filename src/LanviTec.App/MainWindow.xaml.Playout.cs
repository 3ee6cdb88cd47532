/*
 * Drives scheduled recordings, the continuous RTÜK compliance recording and the embedding of the
 * engine's preview windows into the main window. Scheduled plans are read from RecordingPlanPath
 * and matched against open recordings in _planKayitlari, keyed by plan id. The RTÜK recording
 * alternates between engine layers 1-1000 and 1-1001: _rtukSegmentTimer opens each new file before
 * closing the old one, and _currentRtukConsumerPort and _currentRtukRecordPath track the live
 * segment. Preview screens on channels 1 to 5 are added as engine screen consumers, then their
 * windows are found and reparented into host panels, with repeated polling because the windows
 * appear only after the engine creates them.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Notifications;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using MessageBox = LanviTec.App.Views.Common.AppMessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace LanviTec.App;

public partial class MainWindow
{
        /// <summary>
        /// Reconciles open scheduled recordings with the plan file in two passes. It first stops
        /// recordings whose plan is gone or whose current window has changed, then starts plans
        /// that are inside a window but not yet recording. With no plan file the document is empty,
        /// so every open plan recording is stopped.
        /// </summary>
        private async Task RecordingPlansAsync()
        {
            // The plan file is parsed on a worker thread so reading it does not block the UI
            // thread that awaits it.
            KayitPlaniBelgesi belge = System.IO.File.Exists(RecordingPlanPath)
                ? await Task.Run(() => RecordingPlan.Oku(RecordingPlanPath))
                : new KayitPlaniBelgesi();
            DateTime simdi = DateTime.Now;

            // 1) Planı durmuş/değişmiş olanları indir: plan silindiyse, pasife alındıysa ya da o anki
            //    pencere bu kayıt başlarken açtığımız pencereden farklıysa kapat. Planı düzenlemek
            //    (saat/dosya adı) kaydı kesmez: o anki pencere hâlâ aynı planın.
            foreach ((string id, AcikPlanKaydi acik) in _planKayitlari.ToList())
            {
                KayitPlani? plan = belge.Planlar.FirstOrDefault(p => p.Id == id);
                // A recording is kept only when the active window starts at the same moment it did
                // when the recording opened (Item1 is the window start). A plan that has moved to
                // its next day's window therefore gets a fresh file.
                if (plan != null && RecordingPlan.AktifPencere(plan, simdi) is { } pencere && pencere.Item1 == acik.Baslangic)
                {
                    continue;  // aynı pencere, kayıt sürüyor
                }
                await StopPlanRecordingAsync(id);
            }

            string kok = _appSettings.RtukRecord?.OutputFolder; // takvimli kayıtlar da aynı kökü kullanır (klasörleri farklı)
            // 2) Başlama: şu an bir penceredeyiz ve bu plan için henüz kayıt yoksa başlat.
            foreach (KayitPlani plan in belge.Planlar)
            {
                // Plans stopped in the first pass have already been removed, so a plan whose
                // window changed is restarted here in the same call.
                if (_planKayitlari.ContainsKey(plan.Id))
                {
                    continue;
                }
                if (RecordingPlan.AktifPencere(plan, simdi) is not { } pencere)
                {
                    continue;
                }
                // This alarm is raised again on every call while a plan is in its window and no
                // root folder is set.
                if (string.IsNullOrWhiteSpace(kok))
                {
                    ShowAlarm($"Takvimli kayıt \"{plan.Ad}\" başlatılamadı: RTÜK kayıt klasörü seçilmemiş (Ayarlar › RTÜK Kayıt).", AlarmLevel.Warning);
                    continue;
                }
                await StartPlanRecordingAsync(plan, pencere.Item1, pencere.Item2, kok);
            }
        }

        /// <summary>
        /// Opens one scheduled recording and registers it in _planKayitlari only if the engine
        /// accepts the command. bas and son are the window start and end. bas is later compared in
        /// RecordingPlansAsync, and son is used for the log and the alarm text.
        /// </summary>
        private async Task StartPlanRecordingAsync(KayitPlani plan, DateTime bas, DateTime son, string kok)
        {
            // Hedef: temiz akış (çıkış katmanı 6-<port>) ya da yayındaki kanal (1-<port>).
            bool temiz = plan.Kaynak == "temiz";
            // Picks the lowest offset in 0..99 whose layer string is not held by another open plan
            // recording. For example, with a clean recording already on 6-(base), a second clean
            // plan gets 6-(base+1). A program-channel recording on 1-(base) does not block
            // 6-(base), because the strings differ. First throws when all 100 offsets are taken.
            int port = PlanKayitPortTaban + Enumerable.Range(0, 100)
                .First(i => _planKayitlari.Values.All(a => a.Katman != $"{(temiz ? 6 : 1)}-{PlanKayitPortTaban + i}"));
            string katman = $"{(temiz ? 6 : 1)}-{port}";
            // For the clean source the channel 6 feed must be prepared first. If that fails,
            // nothing is recorded or registered.
            if (temiz && !await EnsureCleanProgramFeedAsync())
            {
                return;
            }
            string dosya = plan.Ad;
            // Every character that is invalid in a file name is replaced with an underscore, so a
            // plan named "A/B" writes "A_B_20240101_120000.mp4"-style files.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                dosya = dosya.Replace(c, '_');
            }
            string klasor = Path.Combine(kok, "Program Kayıtları");
            Directory.CreateDirectory(klasor);
            string yol = Path.Combine(klasor, $"{dosya}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
            string sonuc = await _engine.SendAsync(BuildRecordFileCommand(katman, yol));
            if (!IsEngineSuccess(sonuc))
            {
                ShowAlarm($"Takvimli kayıt \"{plan.Ad}\" başlatılamadı: {sonuc.Trim()}", AlarmLevel.Error);
                return;
            }
            // Registration happens only after engine success, so a failed start is retried on the
            // next RecordingPlansAsync call.
            _planKayitlari[plan.Id] = new AcikPlanKaydi { Katman = katman, Yol = yol, Son = son, Baslangic = bas, Ad = plan.Ad, Temiz = temiz };
            AppLog.Info($"Takvimli kayıt başladı: {plan.Ad} ({katman}) → {yol}, bitiş {son:HH:mm:ss}");
            LogAsRun("KAYIT BAŞLADI", plan.Ad, null, null, yol, "Takvimli kayıt");
            ShowAlarm($"Takvimli kayıt başladı: {plan.Ad} (bitiş {son:HH:mm})", AlarmLevel.Info);
        }

        /// <summary>
        /// Removing the entry first makes repeated calls for the same id return at once, even if
        /// the engine commands below fail.
        /// </summary>
        private async Task StopPlanRecordingAsync(string id)
        {
            if (!_planKayitlari.Remove(id, out AcikPlanKaydi acik))
            {
                return;
            }
            try
            {
                // Engine errors are ignored here, so the recording counts as stopped locally
                // whether or not the engine confirmed it.
                await _engine.SendAsync($"REMOVE {acik.Katman}");
            }
            catch
            {
            }
            // Channel 6 is cleared only for a clean recording and only while CleanFeedInUse is
            // false.
            if (acik.Temiz && !CleanFeedInUse)
            {
                try
                {
                    await _engine.SendAsync("CLEAR 6");
                }
                catch
                {
                }
            }
            // The duration is measured from the stored window start (Baslangic), not from when the
            // file was opened.
            double saniye = (DateTime.Now - acik.Baslangic).TotalSeconds;
            AppLog.Info($"Takvimli kayıt bitti: {acik.Ad} → {acik.Yol}");
            LogAsRun("KAYIT BİTTİ", acik.Ad, null, saniye, acik.Yol, "Takvimli kayıt");
        }

        /// <summary>
        /// RTÜK: kayıt saklama süresi + disk alanı uyarısı.
        /// </summary>
        private async Task RtukRetentionAndDiskAsync()
        {
            // Stops without doing anything when RTÜK settings are missing, no folder is set, or
            // the folder does not exist.
            var r = _appSettings.RtukRecord;
            if (r == null || string.IsNullOrWhiteSpace(r.OutputFolder) || !Directory.Exists(r.OutputFolder))
            {
                return;
            }
            // Builds the prefix the same way StartNewRtukSegmentAsync does: a trimmed prefix or
            // "RtukKaydi", with invalid file-name characters and both quote marks replaced by
            // underscores. This way the retention pass looks for the names the recorder actually
            // writes.
            string onek = string.IsNullOrWhiteSpace(r.FileNamePrefix) ? "RtukKaydi" : r.FileNamePrefix.Trim();
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '"', '\'' }))
            {
                onek = onek.Replace(c, '_');
            }
            // Retention runs only when it is enabled with at least one day. The path of the
            // segment being written is passed only while recording is on, and null otherwise.
            if (r.RetentionEnabled && r.RetentionDays >= 1)
            {
                string? yazilan = _rtukRecordEnabled ? _currentRtukRecordPath : null;
                var (silinen, silinenEsyasi, hatalar) = await Task.Run(() =>
                    RecordRetention.Apply(r.OutputFolder, onek, r.RetentionDays, DateTime.Now, yazilan));
                if (silinen > 0)
                {
                    // Bytes are divided by 2^30 (1,073,741,824), so 3,221,225,472 deleted bytes
                    // are logged as 3.0 GB.
                    AppLog.Info($"RTÜK saklama: {r.RetentionDays} günden eski {silinen} kayıt silindi ({silinenEsyasi / 1_073_741_824.0:0.0} GB).");
                }
                // At most five failures are logged for each run, however many files could not be
                // deleted.
                foreach (string h in hatalar.Take(5))
                {
                    AppLog.Warn("RTÜK saklama: silinemedi: " + h);
                }
            }
            // A MinFreeGb of zero or less turns the disk warning off.
            if (r.MinFreeGb > 0)
            {
                try
                {
                    // The drive is taken from the root of the full folder path, so a relative
                    // folder resolves against the current directory first. Any failure here is
                    // silently ignored.
                    var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(r.OutputFolder))!);
                    double gb = di.AvailableFreeSpace / 1_073_741_824.0;
                    // For example, 12.6 GB free against a limit of 20 raises the warning, shown as
                    // "13 GB boş".
                    if (gb < r.MinFreeGb)
                    {
                        ShowAlarm($"RTÜK kayıt diskinde yer azaldı: {gb:0} GB boş (uyarı sınırı {r.MinFreeGb} GB). " +
                                  "Kayıt durursa RTÜK yükümlülüğü yerine gelmez.", AlarmLevel.Warning);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Toggles the RTÜK recording. The enabled flag and button change only after the start or
        /// stop call returns, and the session state is saved only on that success path. On any
        /// exception both are forced to off, and the user is told by a notification keyed
        /// "rtuk-hata" and by a message box.
        /// </summary>
        private async void RtukRecordButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_rtukRecordEnabled)
                {
                    await StartRtukRecordingAsync();
                    _rtukRecordEnabled = true;
                    SetTopButtonState(RtukRecordButton, true);
                }
                else
                {
                    await StopRtukRecordingAsync();
                    _rtukRecordEnabled = false;
                    SetTopButtonState(RtukRecordButton, false);
                }
                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                _rtukRecordEnabled = false;
                SetTopButtonState(RtukRecordButton, false);
                Notifier.Send("rtuk", "RTÜK kaydı açılamadı / kapatılamadı", ex.Message, "rtuk-hata");
                MessageBox.Show("RTÜK kayıt aç/kapat hatası:\n" + ex.Message, "Hata");
            }
        }

        /// <summary>
        /// Requires an output folder, creating it if needed, and throws when none is set so the
        /// click handler reports it. The timer is stopped before the layers are reset, so no
        /// segment switch can run during setup. Both alternating layers are removed quietly before
        /// recording starts again on 1000.
        /// </summary>
        private async Task StartRtukRecordingAsync()
        {
            if (string.IsNullOrWhiteSpace(_appSettings.RtukRecord.OutputFolder))
            {
                throw new Exception("RTÜK kayıt klasörü seçilmemiş.");
            }
            if (!Directory.Exists(_appSettings.RtukRecord.OutputFolder))
            {
                Directory.CreateDirectory(_appSettings.RtukRecord.OutputFolder);
            }

            _rtukSegmentTimer.Stop();

            await _engine.SendQuietAsync("REMOVE 1-1000");     // Eski 1-1000 varsa kapat.
            await _engine.SendQuietAsync("REMOVE 1-1001");     // Önceki oturumdan kalmış 1-1001 segmenti de kapansın.

            // Kayda Kanal 1 üzerinden başlıyoruz.
            _currentRtukConsumerPort = 1000;
            await StartNewRtukSegmentAsync(_currentRtukConsumerPort);
            // The interval is set before the timer starts, so the first tick lands on the next
            // segment boundary rather than on a stale interval.
            ScheduleNextRtukSegmentSwitch();
            _rtukSegmentTimer.Start();
            Notifier.Send("rtuk", "RTÜK kaydı BAŞLADI", "Kayıt klasörü: " + _appSettings.RtukRecord.OutputFolder, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Bir sonraki segment geçişini, ayarlardaki segment süresine göre bir sonraki sınıra zamanlar.
        /// </summary>
        private void ScheduleNextRtukSegmentSwitch()
        {
            _rtukSegmentTimer.Interval = RtukSchedule.GetDelayToNextBoundary(DateTime.Now, _appSettings.RtukRecord.SegmentMinutes);
        }

        /// <summary>
        /// Returns the trimmed value only when it fully matches the anchored pattern. Null,
        /// whitespace or a non-matching value gives the fallback. For example, " 1280x720 " becomes
        /// "1280x720", but "1280x720 -y" gives the fallback.
        /// </summary>
        private static string SafeRtukToken(string? value, string pattern, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }
            string trimmed = value.Trim();
            return System.Text.RegularExpressions.Regex.IsMatch(trimmed, pattern) ? trimmed : fallback;
        }

        private string BuildRecordFileCommand(string channelLayer, string outputPath, string? codecSetting = null, int? bitrateKbps = null, int fps = 25)
        {
            // Settings values go straight into an engine command line, so codec and resolution
            // must match a strict pattern. Anything else falls back to the default encoder or to
            // 1920x1080. Codec and bitrate are the RTÜK settings' unless the caller gives its own.
            string codec = SafeRtukToken(VideoEncoders.Resolve(codecSetting ?? _appSettings.RtukRecord.Codec), @"^[A-Za-z0-9_\-]{1,32}$", VideoEncoders.Resolve(null));
            // The resolution must be two to five digits, an "x", then two to five digits. Anything
            // else records at 1920x1080.
            string resolution = SafeRtukToken(_appSettings.RtukRecord.Resolution, @"^\d{2,5}x\d{2,5}$", "1920x1080");
            int bitrate = bitrateKbps ?? _appSettings.RtukRecord.BitrateKbps;
            // A zero or negative bitrate, whether from the argument or from settings, becomes
            // 4000, giving "-b:v 4000k".
            if (bitrate <= 0)
            {
                bitrate = 4000; // ayar yoksa varsayılan hız
            }
            // Backslashes become forward slashes before Amcp.Quote wraps the path into the
            // command.
            string hedef = outputPath.Replace("\\", "/");

            // NVENC encoders get their own argument set. Other codecs get a software chain that
            // forces yuv422p, the chosen size, the given frame rate (25 by default) and a 16:9 display aspect.
            if (!VideoEncoders.IsNvenc(codec))
            {
                // The audio is always AAC at 128 kb/s and 48 kHz. The pan filter keeps only the
                // first two input channels as left and right.
                return $"ADD {channelLayer} FILE {Amcp.Quote(hedef)} " +
                       $"-codec:v {codec} " +
                       $"-codec:a aac -strict -2 -b:a 128k -ar:a 48000 " +
                       $"-b:v {bitrate}k " +
                       $"-filter:v format=pix_fmts=yuv422p,scale={resolution},fps={fps},setdar=16/9 " +
                       "-filter:a \"pan=stereo|c0=c0|c1=c1\"";
            }
            return $"ADD {channelLayer} FILE {Amcp.Quote(hedef)} " +
                   VideoEncoders.NvencRecordArgs(codec, bitrate, fps, resolution) +
                   "-codec:a aac -b:a 128k -ar:a 48000 " +
                   "-filter:a \"pan=stereo|c0=c0|c1=c1\"";
        }

        /// <summary>
        /// Opens a new RTÜK file on layer 1-consumerPort and throws with the engine's reply if the
        /// engine rejects it. The file name carries a timestamp to the second. When DateSubfolders
        /// is on, the file goes under a yyyy-MM-dd folder of the current day, created if missing.
        /// </summary>
        private async Task StartNewRtukSegmentAsync(int consumerPort)
        {
            string prefix = string.IsNullOrWhiteSpace(_appSettings.RtukRecord.FileNamePrefix)
                ? "RtukKaydi"
                : _appSettings.RtukRecord.FileNamePrefix.Trim();

            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '"', '\'' }))
            {
                prefix = prefix.Replace(c, '_');
            }

            string fileName = $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";

            string targetFolder = _appSettings.RtukRecord.DateSubfolders
                ? Path.Combine(_appSettings.RtukRecord.OutputFolder, DateTime.Now.ToString("yyyy-MM-dd"))
                : _appSettings.RtukRecord.OutputFolder;

            Directory.CreateDirectory(targetFolder);

            string outputPath = Path.Combine(targetFolder, fileName);

            string recordCommand = BuildRecordFileCommand($"1-{consumerPort}", outputPath);

            string result = await _engine.SendAsync(recordCommand);

            if (!IsEngineSuccess(result))
            {
                throw new Exception("RTÜK kaydı başlatılamadı. Yayın motoru cevabı: " + result.Trim());
            }

            // The current path changes only after engine success, so after a failed switch it
            // still names the file that is still recording.
            _currentRtukRecordPath = outputPath;
            AppLog.Info($"RTÜK kayıt segmenti başladı (1-{consumerPort}): {outputPath}");
        }

        /// <summary>
        /// The timer is stopped first so no switch can reopen a segment after the stop. Engine
        /// errors from REMOVE are ignored, and the path is cleared after the notification has shown
        /// it.
        /// </summary>
        private async Task StopRtukRecordingAsync()
        {
            _rtukSegmentTimer.Stop();
            try
            {
                await _engine.SendAsync($"REMOVE 1-{_currentRtukConsumerPort}");
            }
            catch { }
            AppLog.Info("RTÜK kaydı durduruldu: " + _currentRtukRecordPath);
            Notifier.Send("rtuk", "RTÜK kaydı DURDU", "Son dosya: " + (_currentRtukRecordPath ?? "-"), Guid.NewGuid().ToString());
            _currentRtukRecordPath = null;
        }

        /// <summary>
        /// Runs on each timer tick. It does nothing while recording is off or while a previous
        /// switch is still awaiting the engine, which can happen because async void ticks can
        /// overlap.
        /// </summary>
        private async void RtukSegmentTimer_Tick(object? sender, EventArgs e)
        {
            if (!_rtukRecordEnabled)
            {
                return;
            }

            if (_isRtukSwitchingSegment)
            {
                return;
            }

            try
            {
                _isRtukSwitchingSegment = true;

                int oldPort = _currentRtukConsumerPort;
                // The layer alternates on each successful switch: 1000 to 1001, then 1001 back to
                // 1000.
                int newPort = oldPort == 1000 ? 1001 : 1000;

                // Önce yeni dosyayı aç, sonra eskisini kapat: arada kayıt boşluğu kalmasın.
                await StartNewRtukSegmentAsync(newPort);

                // The port is updated only after the new segment has started. If
                // StartNewRtukSegmentAsync throws, the old layer stays current and keeps
                // recording.
                _currentRtukConsumerPort = newPort;

                try
                {
                    // A failure to remove the old layer is only logged. The new segment is already
                    // current, and the next boundary is still scheduled.
                    await _engine.SendAsync($"REMOVE 1-{oldPort}");
                }
                catch (Exception removeEx)
                {
                    AppLog.Warn(removeEx, $"Eski RTÜK kayıt segmenti kapatılamadı (1-{oldPort}).");
                }

                ScheduleNextRtukSegmentSwitch();
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "RTÜK segment geçişi başarısız.");
                ShowAlarm("RTÜK kayıt segment geçişi başarısız (mevcut kayıt sürüyor): " + ex.Message, AlarmLevel.Error);
                Notifier.Send("rtuk", "RTÜK kaydında HATA", "Segment geçişi başarısız (mevcut kayıt sürüyor): " + ex.Message, "rtuk-segment-hata");
                // After a failed switch the retry comes one minute later, instead of at the next
                // segment boundary.
                _rtukSegmentTimer.Interval = TimeSpan.FromMinutes(1);
                return;
            }
            finally
            {
                // The guard is released on every path, including early returns, so later ticks are
                // not blocked.
                _isRtukSwitchingSegment = false;
            }
        }

        /// <summary>
        /// Adds the channel 1 preview consumer, ignoring any errors, then waits 800 ms for the
        /// engine window to appear. It then embeds with showMessage true, so a failure is shown to
        /// the user.
        /// </summary>
        private async void ShowProgramScreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_engine.IsConnected)
            {
                MessageBox.Show("Önce yayın motoru bağlantısı kurmalısınız.", "Uyarı");
                return;
            }
            try
            {
                await AddPreviewConsumerAsync(1);
            }
            catch
            {
            }
            await Task.Delay(800);
            TryEmbedProgramScreen(true);
        }
    
        /// <summary>
        /// Tries to get the program screen embedded without ever throwing. It makes three attempts
        /// 1.5 s apart, then removes and re-adds the channel 1 consumer, waits 3 s, and makes five
        /// more attempts 1 s apart. In the worst case that is about 13.5 s of delays, after which
        /// it returns silently with the screen still not embedded.
        /// </summary>
        private async Task EnsureProgramPreviewEmbeddedAsync()
        {
            try
            {
                // Ekran zaten gömülüyse hiçbir şey yapma.
                if (IsProgramScreenReady())
                {
                    return;
                }

                // Önce normal yerleştirme denemeleri.
                for (int i = 0; i < 3; i++)
                {
                    await Task.Delay(1500);
                    TryEmbedProgramScreen(false);

                    if (IsProgramScreenReady())
                    {
                        return;
                    }
                }

                // Hâlâ yoksa önizleme consumer'ını yenile.
                try
                {
                    await _engine.SendAsync(PreviewRemoveCommand(1));
                    await Task.Delay(1000);
                }
                catch
                {
                }

                // Consumer'ı yeniden ekle.
                await AddPreviewConsumerAsync(1);
                await Task.Delay(3000);

                // Son denemeler.
                for (int i = 0; i < 5; i++)
                {
                    TryEmbedProgramScreen(false);

                    if (IsProgramScreenReady())
                    {
                        return;
                    }

                    await Task.Delay(1000);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Embeds the five preview channels in a fixed order, 1 program, 2 NDI, 3 DeckLink, 4 KJ, 5
        /// media settings. Each channel gets up to 60 tries 100 ms apart, about 6 s. An embedding
        /// failure becomes a startup warning rather than an exception. Only a missing engine
        /// connection throws.
        /// </summary>
        private async Task PrepareAllScreenConsumersAsync()
        {
            if (!_engine.IsConnected)
            {
                throw new InvalidOperationException("Yayın motoru bağlantısı yok.");
            }

            UpdateGlobalBusy("Önizleme ekranları hazırlanıyor...", 55);
            ResetSuspendedPreviewScreens();

            // The flash guard runs alongside the embedding with argument 9000. It is awaited in
            // finally, so it completes even if an embed step throws.
            Task flashGuardTask = RunEngineScreenFlashGuardAsync(9000);

            bool programReady = false;
            bool ndiReady = false;
            bool decklinkReady = false;
            bool kjReady = false;
            bool mediaSettingsReady = false;

            try
            {
                UpdateGlobalBusy("Program ekranı gömülüyor...", 58);
                programReady = await AddAndVerifyScreenConsumerAsync(
                    1,
                    () => TryEmbedProgramScreen(false),
                    IsProgramScreenReady,
                    "Program Ekranı",
                    60);

                UpdateGlobalBusy("NDI önizleme ekranı gömülüyor...", 64);
                ndiReady = await AddAndVerifyScreenConsumerAsync(
                    2,
                    () => TryEmbedNdiPreviewScreen(false),
                    IsNdiPreviewScreenReady,
                    "NDI Önizleme",
                    60);

                UpdateGlobalBusy("DeckLink önizleme ekranı gömülüyor...", 70);
                decklinkReady = await AddAndVerifyScreenConsumerAsync(
                    3,
                    () => TryEmbedDecklinkPreviewScreen(false),
                    IsDecklinkPreviewScreenReady,
                    "DeckLink Önizleme",
                    60);

                UpdateGlobalBusy("KJ önizleme ekranı gömülüyor...", 76);
                kjReady = await AddAndVerifyScreenConsumerAsync(
                    4,
                    () => TryEmbedKjPreviewScreen(false),
                    IsKjPreviewScreenReady,
                    "KJ Önizleme",
                    60);

                UpdateGlobalBusy("Medya ayar önizleme ekranı gömülüyor...", 82);
                mediaSettingsReady = await AddAndVerifyScreenConsumerAsync(
                    5,
                    () => TryEmbedMediaSettingsPreviewScreen(false),
                    IsMediaSettingsPreviewScreenReady,
                    "Medya Ayar Önizleme",
                    60);
            }
            finally
            {
                await flashGuardTask;
            }

            List<string> embedFailures = new List<string>();
            if (!programReady) { embedFailures.Add("Program Ekranı - Kanal 1"); }
            if (!ndiReady) { embedFailures.Add("NDI Önizleme - Kanal 2"); }
            if (!decklinkReady) { embedFailures.Add("DeckLink Önizleme - Kanal 3"); }
            if (!kjReady) { embedFailures.Add("KJ Önizleme - Kanal 4"); }
            if (!mediaSettingsReady) { embedFailures.Add("Medya Ayar Önizleme - Kanal 5"); }

            if (embedFailures.Count > 0)
            {
                string warnUi = "Bazı önizleme ekranları uygulamaya gömülemedi: " + string.Join(", ", embedFailures)
                    + ". Yayın çıkışı etkilenmez; önizleme için program yeniden başlatılabilir.";
                AppLog.Warn(warnUi);
                _startupWarnings.Add(warnUi);
            }

            try
            {
                // A failed verification is also turned into a startup warning, so startup
                // continues.
                await VerifyProgramScreenOutputAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Program ekranı doğrulaması başarısız (yayın devam ediyor).");
                _startupWarnings.Add("Program ekranı doğrulanamadı: " + ex.Message);
            }

            // Gizli önizleme kanallarını temizle.
            try
            {
                // These commands share one try block, so a failure on one channel skips the CLEAR
                // commands that follow it.
                await _engine.SendAsync("CLEAR 2");
                await _engine.SendAsync("CLEAR 3");
                await _engine.SendAsync("CLEAR 4");
                await _engine.SendAsync("CLEAR 5");
            }
            catch { }

            // Gizli önizleme ekranlarını askıya al.
            await SuspendHiddenPreviewScreensAsync();
            await EnsureBroadcastHealthConsumerAsync();
            NdiPreviewPlaceholderText.Visibility = Visibility.Visible;
            DecklinkPreviewPlaceholderText.Visibility = Visibility.Visible;
            KjPreviewPlaceholderText.Visibility = Visibility.Visible;
            ResetSourceLoading(LeftPanelMode.Ndi);
            ResetSourceLoading(LeftPanelMode.Camera);
            KjPreviewLoadingPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns quietly when the engine is disconnected and throws when the program screen is
        /// not embedded. Otherwise, after 250 ms, it sends STOP on layer 1-999 and ignores any
        /// error.
        /// </summary>
        private async Task VerifyProgramScreenOutputAsync()
        {
            if (!_engine.IsConnected)
            {
                return;
            }

            if (!IsProgramScreenReady())
            {
                throw new Exception("Program ekranı gömülü değil.");
            }

            try
            {
                await Task.Delay(250);
                await _engine.SendAsync("STOP 1-999");
            }
            catch
            {
            }
        }
        /// <summary>
        /// Adds a consumer, then tries up to 25 times, 40 ms apart (about 1 s), to embed its
        /// window. Engine screen windows are hidden before each attempt. The outcome is not
        /// returned, and every exception is swallowed.
        /// </summary>
        private async Task AddAndEmbedScreenConsumerAsync(int channel, Func<bool> tryEmbed)
        {
            try
            {
                WindowEmbedder.HideAllEngineScreenWindows();

                await AddPreviewConsumerAsync(channel);

                for (int i = 0; i < 25; i++)
                {
                    WindowEmbedder.HideAllEngineScreenWindows();

                    bool embedded = tryEmbed();
                    if (embedded)
                    {
                        break;
                    }

                    await Task.Delay(40);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true at once when the screen is already embedded. An add failure is ignored, so
        /// the loop still tries to embed any window that already exists. Success needs both
        /// tryEmbed and isReady. After maxRetry attempts 100 ms apart, or on any exception, the
        /// result is false.
        /// </summary>
        private async Task<bool> AddAndVerifyScreenConsumerAsync(int channel, Func<bool> tryEmbed, Func<bool> isReady, string screenName, int maxRetry = 60)
        {
            try
            {
                if (isReady())
                {
                    return true;
                }

                WindowEmbedder.HideAllEngineScreenWindows();

                try
                {
                    await AddPreviewConsumerAsync(channel);
                }
                catch
                {
                }

                for (int i = 0; i < maxRetry; i++)
                {
                    WindowEmbedder.HideAllEngineScreenWindows();

                    bool embedded = tryEmbed();
                    if (embedded && isReady())
                    {
                        return true;
                    }

                    await Task.Delay(100);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
        private bool TryEmbedMediaSettingsPreviewScreen(bool showMessage)
        {
            try
            {
                if (IsMediaSettingsPreviewScreenReady())
                {
                    return true;
                }

                // The stored info is cleared before the search, so a failed search leaves it null
                // and IsMediaSettingsPreviewScreenReady then reports false.
                _embeddedMediaSettingsPreviewWindowInfo = null;

                // The lookup by channel comes first. Then three title searches follow, covering
                // both capitalisations of "Screen consumer [5" and finally the shorter "consumer
                // [5".
                IntPtr handle = WindowEmbedder.FindPreviewWindowByChannel(5);

                if (handle == IntPtr.Zero)
                {
                    handle = WindowEmbedder.FindEngineScreenWindowByTitle("Screen consumer [5");
                }

                if (handle == IntPtr.Zero)
                {
                    handle = WindowEmbedder.FindEngineScreenWindowByTitle("Screen Consumer [5");
                }

                if (handle == IntPtr.Zero)
                {
                    handle = WindowEmbedder.FindEngineScreenWindowByTitle("consumer [5");
                }

                if (handle == IntPtr.Zero)
                {
                    if (showMessage)
                    {
                        MessageBox.Show(
                            "Medya ayarları önizleme penceresi bulunamadı.",
                            "Medya Önizleme");
                    }

                    return false;
                }

                // The window goes into the hidden media-settings panel. The return value comes
                // from re-checking readiness, not from the embed call.
                _embeddedMediaSettingsPreviewWindowInfo =
                    WindowEmbedder.EmbedWindow(handle, MediaSettingsHiddenPreviewPanel);

                return IsMediaSettingsPreviewScreenReady();
            }
            catch (Exception ex)
            {
                if (showMessage)
                {
                    MessageBox.Show(
                        "Medya ayarları önizleme ekranı yerleştirilemedi:\n" + ex.Message,
                        "Medya Önizleme Hatası");
                }

                return false;
            }
        }
        /// <summary>
        /// Returns the media-settings preview window handle, resuming the suspended channel 5
        /// screen first. A stored non-zero handle is returned without re-checking that it is still
        /// embedded. Otherwise it adds the consumer and polls up to 10 times at 80 ms (about 0.8
        /// s), returning IntPtr.Zero if the window never embeds.
        /// </summary>
        private async Task<IntPtr> GetMediaSettingsPreviewHandleAsync()
        {
            if (IsPreviewScreenSuspended(5))
            {
                await ResumePreviewScreenAsync(5);
            }

            if (_embeddedMediaSettingsPreviewWindowInfo != null &&
                _embeddedMediaSettingsPreviewWindowInfo.WindowHandle != IntPtr.Zero)
            {
                return _embeddedMediaSettingsPreviewWindowInfo.WindowHandle;
            }

            await AddScreenConsumerIfNeededAsync(5);

            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(80);

                if (TryEmbedMediaSettingsPreviewScreen(false) &&
                    _embeddedMediaSettingsPreviewWindowInfo != null)
                {
                    return _embeddedMediaSettingsPreviewWindowInfo.WindowHandle;
                }
            }

            return IntPtr.Zero;
        }
        /// <summary>
        /// Any failure from adding the consumer is swallowed, so callers go on to poll for the
        /// window either way.
        /// </summary>
        private async Task AddScreenConsumerIfNeededAsync(int channel)
        {
            try
            {
                await AddPreviewConsumerAsync(channel);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Ready means a window has been recorded for the screen and WindowEmbedder reports that
        /// handle embedded in the matching host panel. The four checks below follow the same rule,
        /// each with its own panel.
        /// </summary>
        private bool IsProgramScreenReady()
        {
            return _embeddedProgramWindowInfo != null &&
                   WindowEmbedder.IsWindowEmbeddedInPanel(_embeddedProgramWindowInfo.WindowHandle, ProgramHostPanel);
        }

        private bool IsNdiPreviewScreenReady()
        {
            return _embeddedNdiPreviewWindowInfo != null &&
                   WindowEmbedder.IsWindowEmbeddedInPanel(_embeddedNdiPreviewWindowInfo.WindowHandle, NdiPreviewHostPanel);
        }

        private bool IsDecklinkPreviewScreenReady()
        {
            return _embeddedDecklinkPreviewWindowInfo != null &&
                   WindowEmbedder.IsWindowEmbeddedInPanel(_embeddedDecklinkPreviewWindowInfo.WindowHandle, DecklinkPreviewHostPanel);
        }

        private bool IsKjPreviewScreenReady()
        {
            return _embeddedKjPreviewWindowInfo != null &&
                   WindowEmbedder.IsWindowEmbeddedInPanel(_embeddedKjPreviewWindowInfo.WindowHandle, KjPreviewHostPanel);
        }

        /// <summary>
        /// The media-settings screen counts as ready when it sits in the hidden panel, not in a
        /// visible host panel.
        /// </summary>
        private bool IsMediaSettingsPreviewScreenReady()
        {
            return _embeddedMediaSettingsPreviewWindowInfo != null &&
                   WindowEmbedder.IsWindowEmbeddedInPanel(_embeddedMediaSettingsPreviewWindowInfo.WindowHandle, MediaSettingsHiddenPreviewPanel);
        }
}
