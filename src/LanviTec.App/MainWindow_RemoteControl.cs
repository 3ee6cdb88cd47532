/*
 * Receives commands from the web interface over a named control pipe and applies them to this
 * window's playlist, KJ graphics, overlays and outputs. StartControlPipe registers
 * HandleControlRequestAsync as the pipe callback, and each request is queued onto the UI
 * dispatcher. DispatchControlRequestAsync answers status and preview commands first, refuses the
 * rest while the app is initializing, then routes playlist edits, transport, overlay and KJ
 * commands. A successful non-KJ command is logged as an as-run record. Remote colour values are
 * clamped to fixed ranges, and LUT paths are accepted only inside the LUT folder.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Remote;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Helpers;
using LanviTec.App.Models;

namespace LanviTec.App;

// Web arayüzünden kontrol kanalı üzerinden gelen denetim komutları. Komutlar UI
// iş parçacığında sırayla işlenir; böylece aynı anda gelen iki komut yarışmaz.
public partial class MainWindow
{
    /// <summary>
    /// Loads the saved playlist named in the schedule entry and inserts its items after the playing
    /// item, past any items that start before the event. For example, if index 2 is playing, items
    /// 3 and 4 start before the event and item 5 starts after it, the new block goes in at index 5.
    /// </summary>
    private async Task ApplyWeeklyEventAsync(TakvimKaydi kayit, DateTime olay)
    {
        // Kayıtlı liste diskten okunur.
        var dosya = Path.Combine(AppPaths.PlaylistsDirectory, kayit.Liste + ".json");
        // If reading or deserializing fails, belge stays null and the warning alarm below is shown
        // instead of throwing.
        SavedPlaylistDocument belge = null;
        try
        {
            var metin = await File.ReadAllTextAsync(dosya);
            belge = JsonSerializer.Deserialize<SavedPlaylistDocument>(metin);
        }
        catch (Exception exception)
        {
            AppLog.Warn(exception, "Takvim: liste okunamadı: " + dosya);
        }

        // A failed read and an empty saved list are handled the same way: an alarm is shown and
        // the playlist is left unchanged.
        if (belge == null || belge.Items.Count == 0)
        {
            ShowAlarm($"Takvim \"{kayit.Ad}\" ({olay:HH:mm}): kayıtlı liste \"{kayit.Liste}\" bulunamadı ya da boş.", AlarmLevel.Warning);
            return;
        }

        var yeniler = belge.Items.Select(ClonePlaylistItem).ToList();
        // İlk öğe takvimdeki olay saatine sabitlenir.
        yeniler[0].StartMode = kayit.Kip == "yumusak" ? "yumusak" : "kesin";
        // Any Kip value other than "yumusak" gives the strict "kesin" mode on the line above, and
        // only the first item is pinned to the event time.
        yeniler[0].FixedStart = olay;
        // Start times are recomputed here so the scan below compares against current StartTime
        // values.
        RecalculatePlaylist();

        // This is -1 when nothing is playing or the playing item is no longer in the list, so the
        // scan then starts at index 0.
        int oynayanSira = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        int ekleme = oynayanSira + 1; // oynayanın hemen arkasına (oynayan yoksa listenin başına)
        // An item with no StartTime counts as DateTime.MaxValue, which ends the scan at that item.
        while (ekleme < _playlistItems.Count && (_playlistItems[ekleme].StartTime ?? DateTime.MaxValue) < olay)
            ekleme++; // olaydan önce başlayacak öğeler yerinde kalır

        int silinen = 0;
        // Any other Davranis value only inserts, so later items move down behind the new block.
        if (kayit.Davranis == "degistir")
        {
            // Değiştir: ekleme noktasından sonraki öğeler çıkarılır; oynayan öğe olduğu gibi sürer.
            while (_playlistItems.Count > ekleme)
            {
                _playlistItems.RemoveAt(ekleme);
                silinen++;
            }
        }

        // The items are inserted one after another from ekleme, so the block keeps its saved
        // order.
        for (int i = 0; i < yeniler.Count; i++)
            _playlistItems.Insert(ekleme + i, yeniler[i]);

        // If the scan skipped past some items, the entry right after the playing item is unchanged
        // and the prepared next item stays valid.
        if (ekleme == oynayanSira + 1)
            InvalidatePreparedNext(); // öğe tam oynayanın arkasına girdi; hazırlanan sonraki öğe artık geçersiz
        // The times are recomputed again after insertion, then the session is saved and the
        // version is bumped, so web clients see a new listeSurumu.
        RecalculatePlaylist();
        SavePlayoutSessionState();
        BumpPlaylistVersion();

        string ozet = $"Takvim: \"{kayit.Ad}\" ({kayit.Liste}, {yeniler.Count} öğe) {olay:dd.MM HH:mm:ss} için listeye alındı" +
                      (silinen > 0 ? $"; sonraki {silinen} öğe çıkarıldı." : ".");
        AppLog.Info(ozet);
        ShowAlarm(ozet, AlarmLevel.Info);

        // Eklenen öğeler arka planda denetlenir.
        _ = CheckAddedItemsAsync(yeniler);
    }

    /// <summary>
    /// Zero means no preview; StopLivePreviewAsync sets the port back to zero.
    /// </summary>
    private bool LivePreviewActive => _livePreviewPort > 0;

    // Safety net: no control request for a while → presumably the browser tab closed
    // without calling the stop command; the preview consumer is then removed.
    private void EnsureLivePreviewTimer()
    {
        // Only one timer is ever created, so repeated calls do nothing after the first.
        if (_livePreviewTimer != null) return;
        _livePreviewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _livePreviewTimer.Tick += async (_, _) =>
        {
            // The timer ticks every 10 s with a 35 s limit, so the stop happens 35 to 45 s after
            // the last keep-alive. _livePreviewKeepAlive must be stored in UTC for this
            // subtraction.
            if (LivePreviewActive && (DateTime.UtcNow - _livePreviewKeepAlive) > TimeSpan.FromSeconds(35))
                await StopLivePreviewAsync("web sunucusundan haber gelmedi");
        };
        _livePreviewTimer.Start();
    }

    // Web önizleme tüketicisi engine'den kaldırılır.
    private async Task StopLivePreviewAsync(string reason)
    {
        // The port is cleared before any await, so a second call arriving during the engine
        // command returns at the first check.
        if (!LivePreviewActive) return;
        _livePreviewPort = 0;
        try
        {
            // Engine errors are swallowed, so the preview is marked closed and logged even if the
            // REMOVE fails or the engine is disconnected.
            if (_engine.IsConnected)
                await _engine.SendAsync($"REMOVE 1-{LivePreviewConsumer}");
        }
        catch
        {
        }
        AppLog.Info("Web izleme görüntüsü kapatıldı: " + reason);
    }
/// <summary>
/// Out-of-range values are clamped and then rounded to even: 150.6 in -100..100 gives 100, 12.5
/// gives 12, 13.5 gives 14. NaN and infinity return the fallback unchanged.
/// </summary>
private static double ClampRemote(double v, double min, double max, double fallback)
    {
        if (!double.IsFinite(v))
            return fallback; // NaN ya da sonsuz değerler varsayılana döner
        return System.Math.Round(System.Math.Clamp(v, min, max));
    }

    // Uzaktan gelen LUT yolu yalnızca LUT klasörü altındaki mevcut bir .cube dosyasıysa kabul edilir.
    private static bool IsAllowedRemoteLut(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            // GetFullPath resolves ".." segments and relative paths before the prefix check, so a
            // path cannot climb out of the folder textually.
            var yol = System.IO.Path.GetFullPath(path.Trim());
            // The root gets exactly one trailing separator, so a sibling folder whose name merely
            // begins with the LUT folder name does not pass StartsWith.
            var kok = System.IO.Path.GetFullPath(ColorGrade.LutDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar)
                      + System.IO.Path.DirectorySeparatorChar;
            return yol.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)
                   && yol.StartsWith(kok, StringComparison.OrdinalIgnoreCase)
                   && System.IO.File.Exists(yol);
        }
        catch
        {
            // GetFullPath throws on malformed paths; any such exception counts as a rejected path.
            return false;
        }
    }

    // Aynı yol geri gönderilirse önceki değer olduğu gibi kalır; izin verilmeyen yol da öncekini korur.
    private static string RemoteLutOrPrevious(string wanted, string previous)
    {
        // A blank request clears the LUT even when one was set before.
        if (string.IsNullOrWhiteSpace(wanted))
            return null;
        var istenen = wanted.Trim();
        // A match ignores case and surrounding spaces, and returns the stored value without
        // checking the folder or the file again.
        if (previous != null && string.Equals(istenen, previous.Trim(), StringComparison.OrdinalIgnoreCase))
            return previous;
        // Accepted paths are stored in full form, so a later comparison matches the same
        // text.
        return IsAllowedRemoteLut(istenen) ? System.IO.Path.GetFullPath(istenen) : previous;
    }

    // Web'den gelen renk ayarları sınırlanarak öğeye uygulanır; biçim geçersizse hata metni döner.
    private static string ApplyRemoteKjColor(KjItem item, JsonNode node)
    {
        // A missing or non-object "renk" node returns null, which callers treat as success with
        // nothing changed.
        if (node is not JsonObject obj)
            return null;
        KjItem k;
        try
        {
            // The request is read into a separate KjItem; only the fields below are copied across
            // with limits, so other properties in the request never reach the target item.
            k = JsonSerializer.Deserialize<KjItem>(obj, RemoteItemJson);
        }
        catch
        {
            return "Renk ayarlarının biçimi geçersiz.";
        }
        if (k == null)
            return null;
        // The int casts cannot overflow because ClampRemote has already rounded the value into
        // -100..100, or returned the fallback 0.
        item.Red = (int)ClampRemote(k.Red, -100, 100, 0);
        item.Green = (int)ClampRemote(k.Green, -100, 100, 0);
        item.Blue = (int)ClampRemote(k.Blue, -100, 100, 0);
        item.Saturation = (int)ClampRemote(k.Saturation, -100, 100, 0);
        item.Hue = ClampRemote(k.Hue, -180, 180, 0);
        item.Temperature = ClampRemote(k.Temperature, -100, 100, 0);
        item.Tint = ClampRemote(k.Tint, -100, 100, 0);
        // The item's current LUT is passed as the previous value, so a rejected path leaves it in
        // place.
        item.Lut = RemoteLutOrPrevious(k.Lut, item.Lut);
        item.LutStrength = ClampRemote(k.LutStrength, 0, 100, 100);
        item.ChromaEnabled = k.ChromaEnabled;
        // Any colour other than "blue", in any case, becomes "green".
        item.ChromaColor = string.Equals(k.ChromaColor, "blue", StringComparison.OrdinalIgnoreCase) ? "blue" : "green";
        // The fallbacks 40, 20 and 50 are used only for non-finite input; finite values are
        // clamped to 0..100.
        item.ChromaTolerance = ClampRemote(k.ChromaTolerance, 0, 100, 40);
        item.ChromaSoftness = ClampRemote(k.ChromaSoftness, 0, 100, 20);
        item.ChromaSpill = ClampRemote(k.ChromaSpill, 0, 100, 50);
        // Efekt alanları yalnızca istekte bulunduklarında uygulanır.
        if (obj.Any(kv => string.Equals(kv.Key, nameof(KjItem.FxBlur), StringComparison.OrdinalIgnoreCase)))
        {
            // All eleven effect fields are applied only when the request has an FxBlur key,
            // matched without regard to case; without it, every effect keeps its current value.
            item.FxBlur = ClampRemote(k.FxBlur, 0, 40, 0);
            item.FxSharpen = ClampRemote(k.FxSharpen, 0, 100, 0);
            item.FxGlow = ClampRemote(k.FxGlow, 0, 100, 0);
            item.FxShadowX = ClampRemote(k.FxShadowX, -50, 50, 0);
            item.FxShadowY = ClampRemote(k.FxShadowY, -50, 50, 0);
            item.FxShadowBlur = ClampRemote(k.FxShadowBlur, 0, 40, 0);
            item.FxShadowOpacity = ClampRemote(k.FxShadowOpacity, 0, 100, 0);
            item.FxVignette = ClampRemote(k.FxVignette, 0, 100, 0);
            item.FxSepia = ClampRemote(k.FxSepia, 0, 100, 0);
            item.FxPixelate = ClampRemote(k.FxPixelate, 0, 64, 0);
            item.FxNegative = ClampRemote(k.FxNegative, 0, 100, 0);
        }
        return null;
    }

    // Uzaktan gelen medya KJ renk bloğu sınırları içine çekilir.
    private static void SanitizeRemoteMediaKjColor(MediaKjItem k, MediaKjItem previous)
    {
        // Sanitizes k in place; ChromaEnabled is left as received, and previous may be null, in
        // which case a rejected LUT path becomes null.
        k.Red = (int)ClampRemote(k.Red, -100, 100, 0);
        k.Green = (int)ClampRemote(k.Green, -100, 100, 0);
        k.Blue = (int)ClampRemote(k.Blue, -100, 100, 0);
        k.Saturation = (int)ClampRemote(k.Saturation, -100, 100, 0);
        k.Hue = ClampRemote(k.Hue, -180, 180, 0);
        k.Temperature = ClampRemote(k.Temperature, -100, 100, 0);
        k.Tint = ClampRemote(k.Tint, -100, 100, 0);
        k.Lut = RemoteLutOrPrevious(k.Lut, previous?.Lut);
        k.LutStrength = ClampRemote(k.LutStrength, 0, 100, 100);
        k.ChromaColor = string.Equals(k.ChromaColor, "blue", StringComparison.OrdinalIgnoreCase) ? "blue" : "green";
        k.ChromaTolerance = ClampRemote(k.ChromaTolerance, 0, 100, 40);
        k.ChromaSoftness = ClampRemote(k.ChromaSoftness, 0, 100, 20);
        k.ChromaSpill = ClampRemote(k.ChromaSpill, 0, 100, 50);
    }

    private static void SanitizeRemoteVideoLut(PlaylistItem target, string previousLut)
    {
        // A blank VideoLut clears it, a path outside the LUT folder restores previousLut, and an
        // accepted path is stored in full form.
        target.VideoLut = RemoteLutOrPrevious(target.VideoLut, previousLut);
    }

    // Changed colour settings are reloaded into the panel when the item is selected,
    // and re-sent to the engine when it is on air or in preview.
    private async Task ReapplyKjColorToAirAsync(KjItem item)
    {
        // Selection is compared by reference. Panel reload errors are swallowed so the engine
        // update below still runs.
        if (item == _selectedKjItem)
        {
            try
            {
                LoadKjColorGradeValues(item);
                LoadKjEffects(item);
            }
            catch { }
        }
        if (!_engine.IsConnected)
            return;
        // The on-air update goes to channel 1 and its errors reach the caller. The preview update
        // goes to channel 4 for layers in preview, and its errors are swallowed.
        if (item.IsOnAir)
            await ApplyKjColorMixerSettingsToChannelAsync(item, 1);
        if (_activeKjPreviewLayers.Contains(item.Layer))
        {
            try { await ApplyKjColorMixerSettingsToChannelAsync(item, 4); } catch { }
        }
    }

    private async Task<ControlResponse> RemoteKjColorAsync(ControlRequest r, JsonObject args)
    {
        try
        {
            // A missing sablonId is passed on as an empty string.
            var id = args["sablonId"]?.GetValue<string>() ?? "";
            var item = GetOrCreateTemplateKj(id, args["ad"]?.GetValue<string>());
            string hata = ApplyRemoteKjColor(item, args["renk"]);
            // Only a malformed colour block returns an error; a missing block still goes through
            // reapply and reports success.
            if (hata != null)
                return ControlResponse.Hatali(r.Id, hata);
            await ReapplyKjColorToAirAsync(item);
            await AfterKjRemoteChangeAsync();
            // For an on-air KJ an as-run record is written at most once every 30 seconds;
            // other changes only go to the debug log.
            if (item.IsOnAir && (!_lastRemoteKjColorAsRun.TryGetValue(id, out var last) || DateTime.UtcNow - last > TimeSpan.FromSeconds(30)))
            {
                // The throttle timestamp is keyed by the requested sablonId. Changes at 0 s, 10 s
                // and 31 s write as-run records at 0 s and 31 s only.
                _lastRemoteKjColorAsRun[id] = DateTime.UtcNow;
                WriteRemoteAsRun(r, "KJ renk ayarları", null, item.SafeName);
            }
            else AppLog.Debug("Web: KJ renk ayarları " + item.SafeName + " kullanıcı=" + r.Kullanici);
            return ControlResponse.Basarili(r.Id, new { sablonId = item.Id, cikista = item.IsOnAir });
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException becomes an error reply; any other exception
            // propagates to the pipe handler.
            return ControlResponse.Hatali(r.Id, exception.Message);
        }
    }

    /// <summary>
    /// Maps the item's colour and effect values to the property names in the reply; changing a name
    /// changes the shape the web client receives.
    /// </summary>
    private static object RemoteKjColorInfo(KjItem x)
    {
        return new
        {
            renk = x.Red,
            yesil = x.Green,
            mavi = x.Blue,
            doygunluk = x.Saturation,
            ton = x.Hue,
            sicaklik = x.Temperature,
            tint = x.Tint,
            cube = x.Lut,
            cubeGuc = x.LutStrength,
            chromaEtkin = x.ChromaEnabled,
            chromaRenk = x.ChromaColor,
            chromaTolerans = x.ChromaTolerance,
            chromaYumusak = x.ChromaSoftness,
            chromaKanal = x.ChromaSpill,
            fxBlur = x.FxBlur,
            fxSharpen = x.FxSharpen,
            fxGlow = x.FxGlow,
            fxGolgeX = x.FxShadowX,
            fxGolgeY = x.FxShadowY,
            fxGolgeBlur = x.FxShadowBlur,
            fxGolgeOpaklik = x.FxShadowOpacity,
            fxVignette = x.FxVignette,
            fxSepia = x.FxSepia,
            fxPixelate = x.FxPixelate,
            fxNegatif = x.FxNegative
        };
    }

    // Web arayüzünün komutları adlandırılmış kontrol kanalı üzerinden gelir.
    private void StartControlPipe()
    {
        try
        {
            // The pipe name is derived from the data root, so the web side must use the same root
            // to reach this instance.
            var ad = ControlProtocol.PipeNameFor(AppPaths.ProgramDataRoot);
            _controlPipeServer = new ControlPipeServer(ad, HandleControlRequestAsync);
            _controlPipeServer.Start();
        }
        catch (Exception exception)
        {
            // Playout keeps running without the pipe; only remote control is lost.
            AppLog.Error(exception, "Kontrol kanalı açılamadı; web arayüzü Playout'a komut veremeyecek.");
        }
    }

    private void StopControlPipe()
    {
        // Dispose errors are ignored, and the field is cleared so later stop calls do nothing.
        try { _controlPipeServer?.Dispose(); } catch { }
        _controlPipeServer = null;
    }

    /// <summary>
    /// Increments are atomic, and BuildRemoteStatus reads the long counter with Interlocked.Read,
    /// so the value is never torn, even in a 32-bit process.
    /// </summary>
    private void BumpPlaylistVersion() => Interlocked.Increment(ref _playlistVersion);

    private Task<ControlResponse> HandleControlRequestAsync(ControlRequest request)
    {
        // InvokeAsync returns a task of the inner async task; Unwrap makes the pipe wait until the
        // whole command, including its awaits, has finished on the UI thread.
        return Dispatcher.InvokeAsync(() => DispatchControlRequestAsync(request)).Task.Unwrap();
    }

    private async Task<ControlResponse> DispatchControlRequestAsync(ControlRequest r)
    {
        // Checked before anything else, so no command, not even a status query, runs while the
        // window is closing.
        if (_isClosingApp)
            return ControlResponse.Hatali(r.Id, "Playout kapanıyor.");

        // A request without Args gets an empty object, so every args[...] lookup below yields null
        // instead of throwing.
        var args = r.Args ?? new JsonObject();
        string hata;

        // These read-only and preview commands are served even while the app is still
        // initializing.
        switch (r.Komut)
        {
            case "durum":
                return ControlResponse.Basarili(r.Id, BuildRemoteStatus());

            case "liste":
                return ControlResponse.Basarili(r.Id, BuildRemotePlaylist());

            case "ortam":
                return ControlResponse.Basarili(r.Id, new
                {
                    dbPort = RuntimeEnvironment.ActiveDbPort,
                    mediaRoot = AppPaths.ProgramDataRoot,
                    data = AppPaths.EngineTemplateDirectory,
                    mediaRootFolders = _mediaRootFolders.ToList(),
                    appVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(3)
                });

            case "goruntu":
            {
                // Yayındaki görüntünün anlık karesi base64 olarak döner.
                var id = r.Id;
                // The request id is captured before the await, and the reply carries the snapshot
                // as a base64 string.
                var veri = await CaptureProgramSnapshotBase64Async();
                return ControlResponse.Basarili(id, new { veri });
            }

            case "onizleme.baslat":
            case "onizleme.durdur":
            case "onizleme.devam":
                return await HandleLivePreviewCommandAsync(r, args);
        }

        // Every command past this point is refused until initialization ends.
        if (_isAppInitializing)
            return ControlResponse.Hatali(r.Id, "Playout henüz açılıyor; biraz sonra tekrar deneyin.");

        // İstemci gördüğü yayındaki öğeyi bildirdiyse ve öğe bu arada değiştiyse
        // transport komutu uygulanmaz.
        if (args["beklenenRef"] is JsonValue beklenen && beklenen.TryGetValue<int>(out var beklenenRef)
            && r.Komut is "sonraki" or "duraklat" or "devam" or "stop" or "dolgu")
        {
            // The reference is the runtime identity hash, which ignores any GetHashCode override,
            // with 0 when nothing is playing. A client that saw nothing playing must send 0 to
            // pass.
            if ((_currentPlayingItem == null ? 0 : RuntimeHelpers.GetHashCode(_currentPlayingItem)) != beklenenRef)
                return ControlResponse.Hatali(r.Id, "Yayındaki öğe bu arada değişti; komut uygulanmadı. Ekranı kontrol edip tekrar deneyin.");
        }

        // Applying a KJ to playlist items is handled before the generic playlist-edit dispatch.
        if (r.Komut == "liste.kj-uygula")
            return RemotePlaylistApplyKj(r, args);

        if (r.Komut == "liste.sesizleri")
        {
            // Yalnızca dosyanın ses akışlarını okur; yayını değiştirmez.
            var hedef = FindPlaylistItemByRef(args, out var hata2);
            // If the lookup gives no message, a generic not-found text is returned.
            if (hedef == null)
                return ControlResponse.Hatali(r.Id, hata2 ?? "Öğe bulunamadı.");
            var akislar = await ProbeAudioStreamsAsync(hedef.FilePath);
            return ControlResponse.Basarili(r.Id, new
            {
                secim = hedef.AudioStream,
                eslem = hedef.AudioMap,
                akislar = akislar.Select(s => new { sira = s.Order, tanim = s.Describe(), kanal = s.Channels }).ToList()
            });
        }

        // DispatchRemotePlaylistEdit returns null for commands it does not handle, which lets them
        // fall through to the switch below.
        var sonuc = DispatchRemotePlaylistEdit(r, args);
        if (sonuc != null)
            return sonuc;

        // Each case leaves hata null on success or sets it to an error message; unknown commands
        // get the sentinel value.
        switch (r.Komut)
        {
            case "sonraki":
                hata = await RemoteNextAsync();
                break;
            case "duraklat":
                hata = await RemotePauseAsync();
                break;
            case "devam":
                hata = await RemoteResumeAsync();
                break;
            case "stop":
                hata = await RemoteStopAsync();
                break;
            case "dolgu":
                hata = await RemoteFillerAsync(r);
                break;
            case "logo":
                hata = await RemoteToggleOverlayAsync("live_logo", args);
                break;
            case "bant":
                hata = await RemoteToggleOverlayAsync("news_ticker", args);
                break;
            case "cikis":
                hata = await RemoteSetOutputAsync(args);
                break;
            case "liste.sil":
                // Toplu silme (refler) ya da tek ref.
                hata = args["refler"] is JsonArray
                    ? RemotePlaylistDeleteMany(args)
                    : RemotePlaylistDelete(args);
                break;
            case "liste.yukari":
                hata = RemotePlaylistMove(args, -1);
                break;
            case "liste.asagi":
                hata = RemotePlaylistMove(args, 1);
                break;
            case "liste.saat":
                hata = RemotePlaylistFixedStart(args);
                break;
            case "liste.sondakika":
                // If the item is not found, the lookup's own message stays in hata and
                // BreakingNewsAsync is not called.
                var sondakika = FindPlaylistItemByRef(args, out hata);
                hata = sondakika == null ? hata : await BreakingNewsAsync(sondakika);
                break;
            case "liste.ses":
                hata = RemotePlaylistAudio(args);
                break;
            case "liste.erisim":
                hata = RemotePlaylistAccessibility(args);
                break;
            case "altyazi.canli":
                hata = RemoteLiveCaption(args);
                break;
            case "altyazi.otomatik":
                hata = await RemoteAutoCaptionAsync(args);
                break;
            case "ses.anons":
                // Without an "ac" value, the announcer state is toggled.
                hata = await SetAnnouncerAsync(args["ac"]?.GetValue<bool>() ?? !_announcerOn);
                break;
            case "liste.ekle":
                hata = await RemotePlaylistAddAsync(args);
                break;
            case "medya.yenile":
                hata = RemoteMediaRefresh();
                break;
            case "medya.veri-yenile":
                hata = RemoteMediaDataReload();
                break;
            case "kj.liste":
            case "kj.al":
            case "kj.guncelle":
            case "kj.kaldir":
            case "kj.onizle":
            case "kj.hepsini_kaldir":
            case "kj.renk":
                // KJ commands pass this switch with null and are routed to DispatchKjRequestAsync
                // after the unknown-command check.
                hata = null;
                break;
            default:
                hata = "BILINMEYEN";
                break;
        }

        // The sentinel separates an unrecognized command from a handler's own error message.
        if (hata == "BILINMEYEN")
            return ControlResponse.Hatali(r.Id, "Bilinmeyen komut: " + r.Komut);

        // KJ komutları kendi işleyicisine gider.
        if (r.Komut.StartsWith("kj.", StringComparison.Ordinal))
            return await DispatchKjRequestAsync(r, args);
        // Only successful non-KJ commands reach the as-run record and the "Tamam" reply.
        if (hata != null)
            return ControlResponse.Hatali(r.Id, hata);

        WriteRemoteAsRun(r, RemoteCommandName(r.Komut), args);
        return ControlResponse.Basarili(r.Id, new { mesaj = "Tamam" });
    }

    // As-run kaydında görünen komut adları.
    private static string RemoteCommandName(string komut) => komut switch
    {
        "sonraki" => "Sonraki",
        "duraklat" => "Durdur",
        "devam" => "Devam",
        "stop" => "Stop",
        "dolgu" => "Dolguya geç",
        "logo" => "Canlı logo",
        "bant" => "Haber bandı",
        "cikis" => "Çıkış aç/kapat",
        "liste.sil" => "Listeden sil",
        "liste.yukari" => "Listede yukarı",
        "liste.asagi" => "Listede aşağı",
        "liste.saat" => "Başlangıç saati",
        "liste.sondakika" => "Son dakika",
        "liste.ses" => "Ses izi",
        "liste.erisim" => "Altyazı ve erişilebilirlik",
        "altyazi.canli" => "Canlı altyazı",
        "altyazi.otomatik" => "Otomatik altyazı",
        "ses.anons" => "Anons mikrofonu",
        "liste.ekle" => "Listeye ekle",
        "medya.yenile" => "Medya taraması",
        _ => komut
    };

    /// <summary>
    /// Writes an as-run entry showing the user as "?" when blank, followed by the IP in brackets
    /// and any extra text. Any logging exception is swallowed so a command never fails because of
    /// logging.
    /// </summary>
    private void WriteRemoteAsRun(ControlRequest r, string title, JsonObject args, string extra = null)
    {
        try
        {
            // Medya tarama komutları as-run kaydına yazılmaz.
            if (r.Komut == "medya.yenile" || r.Komut == "medya.veri-yenile")
                return;
            var kim = (string.IsNullOrWhiteSpace(r.Kullanici) ? "?" : r.Kullanici) + " (" + r.Ip + ")";
            if (!string.IsNullOrWhiteSpace(extra))
                kim += " — " + extra;
            LogAsRun("WEB MÜDAHALE", "Web: " + title, null, null, null, kim);
            AppLog.Info($"Web komutu: {r.Komut} kullanıcı={r.Kullanici} ip={r.Ip} {args?.ToJsonString()}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// All durations are in seconds. With start 10, end 70 and elapsed 25, the result is gecen 15,
    /// kalan 45 and oge 60; a negative value is raised to 0.
    /// </summary>
    private object BuildRemoteStatus()
    {
        // A local copy is taken so every field below describes the same item.
        var current = _currentPlayingItem;
        double elapsed = current == null ? 0 : GetCurrentElapsed().TotalSeconds;
        double itemEnd = current == null ? 0 : GetPlaylistItemEndSeconds(current);
        double itemStart = current == null ? 0 : GetPlaylistItemStartSeconds(current);
        double itemLen = Math.Max(0d, itemEnd - itemStart);

        // The next item is the one after the current item, or the first item when nothing is
        // playing; it is null at the end of the list or when the current item is no longer in it.
        PlaylistItem next = null;
        if (current != null)
        {
            int idx = _playlistItems.IndexOf(current);
            if (idx >= 0 && idx + 1 < _playlistItems.Count)
                next = _playlistItems[idx + 1];
        }
        else if (_playlistItems.Count > 0)
        {
            next = _playlistItems[0];
        }

        // saat uses local time, while the keep-alive check uses UTC.
        return new
        {
            saat = DateTime.Now,
            engineBagli = _engine.IsConnected,
            yenidenBaglaniyor = _engineRecoveryInProgress,
            oynatiyor = current != null && !_fillerActive,
            duraklatildi = _isPaused,
            dolguda = _fillerActive,
            gecisYapiliyor = _transportBusy,
            suanda = current == null ? null : RemoteItem(current, _playlistItems.IndexOf(current)),
            gecen = Math.Max(0d, elapsed - itemStart),
            kalan = Math.Max(0d, itemEnd - elapsed),
            oge = itemLen,
            oynatmaKalan = CalculatePlaylistRemainingTime().TotalSeconds,
            siradaki = next == null ? null : RemoteItem(next, _playlistItems.IndexOf(next)),
            siradakiSayi = _playlistItems.Count,
            cikise = new
            {
                harici = _externalEnabled,
                ndi = _ndiOutputEnabled,
                tamEkran = _fullscreenEnabled,
                yayin = _streamEnabled,
                yayinBozuk = _streamEnabled && _streamFault,
                rtukKayit = _rtukRecordEnabled,
                logo = _liveLogoEnabled,
                haberBandi = _newsTickerEnabled,
                anons = _announcerOn,
                manuelSpiker = _speechOn,
                altyazi = _subShown
            },
            anonsHazir = !string.IsNullOrWhiteSpace(_appSettings?.Loudness?.AnnouncerDevice),
            artikSes = RedundancyRemoteStatus(),
            kayitlar = _kjItems.Where(x => x.IsOnAir).Select(x => new { grafikId = x.Id, grafik = x.SafeName, tip = x.Type, katman = x.Layer }).ToList(),
            uyarilar = _alarmHistoryItems.Take(30).ToList(), // son 30 uyarı
            // Liste her değiştiğinde artan sürüm.
            listeSurumu = Interlocked.Read(ref _playlistVersion),
            onizlemeAcik = LivePreviewActive,
            testOrtami = RuntimeEnvironment.IsTestInstance
        };
    }
}
