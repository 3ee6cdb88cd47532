/*
 * Keeps the playout engine's audio and on-air safety in step with the main window. It periodically
 * checks the channel 1 limiter and ducking against the loudness settings and re-sends them when
 * they drift, switches the announcer microphone, and lists capture devices and a file's audio
 * tracks through ffmpeg/ffprobe so a track choice can be stored on a playlist item. It also puts a
 * breaking-news item right after the playing one, followed by a resume copy, and raises or clears
 * black, freeze and silence alarms from health values checked once a second. Colour-grade commands
 * are cached per channel-layer so repeats are not resent, filler-folder videos are chained by
 * polling layer 1-10, and a live layer's signal and position are read. Engine commands go as text
 * through _engine.SendAsync, and success is judged from the reply text.
 */
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Playlist;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a graphics item type code to its on-screen label, ignoring case. A null type becomes an
    /// empty string, so it falls to the generic "KJ" label like any unknown code.
    /// </summary>
    private static string KjTypeDisplayName(string type)
    {
        return (type ?? "").ToLowerInvariant() switch
        {
            "sablon" => "KJ şablonu",
            "video" => "Video KJ",
            "image" or "resim" => "Resim KJ",
            "text" => "Yazı KJ",
            "news_ticker" => "Haber bandı",
            "live_logo" => "Canlı logosu",
            "normal_logo" => "Yayın logosu",
            "ad_logo" => "Reklam logosu",
            _ => "KJ"
        };
    }

    /// <summary>
    /// Falls back to a default-constructed settings object when the app settings or their Loudness
    /// section are missing, so callers never see null.
    /// </summary>
    private AudioLoudnessSettings AudioSettings => _appSettings?.Loudness ?? new AudioLoudnessSettings();

    /// <summary>
    /// Each tick runs a non-forced check, so the engine's limiter and ducking are only re-sent when
    /// they differ from the settings.
    /// </summary>
    private void StartAudioProcessing()
    {
        _audioCheckTimer.Tick += async (_, _) => await EnsureAudioProcessingAsync(false);
        _audioCheckTimer.Start();
    }

    private async Task EnsureAudioProcessingAsync(bool force)
    {
        // The busy flag stops overlapping runs, because the async tick can fire again while an
        // earlier check is still awaiting the engine. Nothing is checked during startup, shutdown
        // or while the engine is disconnected.
        if (_audioCheckBusy || _isClosingApp || _isAppInitializing || !_engine.IsConnected)
        {
            return;
        }

        _audioCheckBusy = true;
        try
        {
            var audio = AudioSettings;
            var limiter = await _engine.SendAsync("MIXER 1 LIMITER");
            // A reply without the 201 status means the engine cannot report a limiter. The warning
            // is logged only the first time, but the check is still attempted on later ticks.
            if (!limiter.StartsWith("201", StringComparison.Ordinal))
            {
                if (!_audioUnsupportedLogged)
                {
                    AppLog.Warn("Yayın motoru limiter / ducking desteklemiyor (selvabex Engine 28 gerekli): " + limiter.Trim());
                }
                _audioUnsupportedLogged = true;
                return;
            }
            // The status is on the first line of the reply, and the limiter state is read from the
            // second. For example, a reply whose second line reads "-1.0 …" gives "-1.0"; a reply
            // with no second line gives an empty string, which counts as off.
            var limiterLine = limiter.Split('\n').Skip(1).FirstOrDefault()?.Trim() ?? "";
            var limiterOn = !limiterLine.StartsWith("OFF", StringComparison.OrdinalIgnoreCase) && limiterLine.Length > 0;
            // The ceiling is parsed with invariant culture so that a decimal point is read
            // correctly under any system locale. If it can't be parsed, it becomes NaN, and any
            // comparison with NaN fails, which forces a re-apply.
            double ceiling = limiterOn && double.TryParse(
                limiterLine.Split(' ')[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedCeiling) ? parsedCeiling : double.NaN;
            // The limiter matches only when its on/off state agrees with the settings and, if it
            // is enabled, the reported ceiling is within 0.05 dB of the configured ceiling clamped
            // to -20..0. For example, a configured -25 is compared as -20, so a reported -20.0
            // counts as a match.
            var limiterOk = limiterOn == audio.LimiterEnabled &&
                            (!audio.LimiterEnabled || Math.Abs(ceiling - Math.Clamp(audio.LimiterCeilingDb, -20d, 0d)) < 0.05);

            var duck = await _engine.SendAsync("MIXER 1 DUCK");
            // Ducking should be on while the announcer mic is open with ducking enabled, or while
            // dub ducking is active, whatever the ducking setting.
            var duckExpected = (audio.DuckEnabled && _announcerOn) || DubDuckActive;
            var duckOn = duck.StartsWith("201", StringComparison.Ordinal) && !duck.Contains("OFF", StringComparison.OrdinalIgnoreCase);
            var duckOk = duckOn == duckExpected;

            // With force false, a matching engine state needs no commands. With force true, both
            // commands are always re-sent.
            if (limiterOk && duckOk && !force)
            {
                return;
            }

            var limiterResult = await _engine.SendAsync(AudioRouting.LimiterCommand(audio));
            var duckResult = await _engine.SendAsync(CurrentDuckCommand());
            if (!IsEngineSuccess(limiterResult) || !IsEngineSuccess(duckResult))
            {
                AppLog.Warn("Ses işleme ayarlanamadı: limiter " + limiterResult.Trim() + " / ducking " + duckResult.Trim());
            }
            else if (!force)
            {
                // The success log appears only for timer-driven corrections, where the engine had
                // drifted from the settings.
                AppLog.Info($"Ses işleme yeniden uygulandı (limiter {(audio.LimiterEnabled ? AudioRouting.Db(audio.LimiterCeilingDb) + " dBFS" : "kapalı")}, ducking {(duckExpected ? "açık" : "kapalı")}).");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Ses işleme denetimi hatası.");
        }
        finally
        {
            _audioCheckBusy = false;
        }
    }

    /// <summary>
    /// Toggles from the current state and reports any returned error as a warning alarm, not an
    /// exception.
    /// </summary>
    private async void AnnouncerButton_Click(object sender, RoutedEventArgs e)
    {
        var error = await SetAnnouncerAsync(!_announcerOn);
        if (error != null)
        {
            ShowAlarm("Anons mikrofonu: " + error, AlarmLevel.Warning);
        }
    }

    /// <summary>
    /// Anons mikrofonunu açar/kapatır (düğmeden ve kısayoldan çağrılır). Başarıda null,
    /// hata durumunda açıklama döner.
    /// </summary>
    private async Task<string> SetAnnouncerAsync(bool on)
    {
        // Returns an error string rather than throwing, so both the button and the shortcut can
        // show it the same way.
        if (!_engine.IsConnected)
        {
            return "Yayın motoru bağlı değil.";
        }

        var audio = AudioSettings;
        if (on)
        {
            var cmd = AudioRouting.AnnouncerPlayCommand(audio.AnnouncerDevice, audio.AnnouncerGainDb);
            // A null command means no announcer input device is set up, so nothing is sent.
            if (cmd == null)
            {
                return "Ayarlar › Ses Yüksekliği bölümünde anons mikrofonu (ses girişi) seçilmemiş.";
            }
            string result;
            try { result = await _engine.SendAsync(cmd); }
            catch (Exception ex) { return "\"" + audio.AnnouncerDevice + "\" açılamadı: " + ex.Message; }
            if (!IsEngineSuccess(result))
            {
                return "\"" + audio.AnnouncerDevice + "\" açılamadı: " + result.Trim();
            }
            // The flag is set only after the engine confirms success, so a failed open leaves the
            // mic marked off.
            _announcerOn = true;
        }
        else
        {
            // Closing clears layer 1-70. Errors are ignored so that the mic is still marked off
            // locally.
            try { await _engine.SendAsync("CLEAR 1-70"); }
            catch { }
            _announcerOn = false;
        }

        // The duck command is re-sent after each change so that ducking follows the new announcer
        // state right away.
        try { await _engine.SendAsync(CurrentDuckCommand()); }
        catch { }

        SetTopButtonState(AnnouncerButton, _announcerOn);
        AppLog.Info(_announcerOn ? "Anons mikrofonu açıldı: " + audio.AnnouncerDevice : "Anons mikrofonu kapatıldı.");
       LogAsRun(_announcerOn ? "ANONS AÇIK" : "ANONS KAPALI", audio.AnnouncerDevice ?? "", null, null, null, "Anons mikrofonu");
        return null;
    }

    internal async Task<List<string>> ListAudioInputDevicesAsync()
    {
        var ffmpeg = GetFfmpegPath();
        // ffmpeg prints the DirectShow device list on stderr, which is why stderr is captured. The
        // "dummy" input only exists to make ffmpeg list the devices and then exit.
        var output = await RunCaptureAsync(ffmpeg, new[] { "-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy" }, 15, stderr: true);
        return AudioRouting.ParseDshowAudioDevices(output);
    }

    /// <summary>Sistem ffprobe ile media dosyasının ses izlerini geçirir; medya öğesindekiler ses izi penceresinde seçilir.</summary>
    internal async Task<List<AudioStreamInfo>> ProbeAudioStreamsAsync(string path)
    {
        // A blank path or a missing file gives an empty list without starting ffprobe.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new List<AudioStreamInfo>();
        }

        // Asks for audio streams only, with index, codec, channel data and language/title tags, as
        // JSON on stdout.
        var output = await RunCaptureAsync(
            FfmpegTools.Ffprobe,
            new[]
            {
                "-v", "error", "-select_streams", "a",
                "-show_entries", "stream=index,codec_type,codec_name,channels,channel_layout:stream_tags=language,title",
                "-of", "json", path
            },
            timeoutSeconds: 20,
            stderr: false);
        return AudioRouting.ParseFfprobeStreams(output);
    }

    /// <summary>
    /// Runs a tool without a window and returns one of its output streams as text. Both pipes are
    /// read at the same time so that a full buffer on one cannot stall the process, and a timeout
    /// or any start or read error gives an empty string instead of an exception.
    /// </summary>
    private static async Task<string> RunCaptureAsync(string exe, IEnumerable<string> args, int timeoutSeconds, bool stderr)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }

            using var process = Process.Start(psi)!;
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var exited = process.WaitForExitAsync();
            // If the delay wins, the process tree is killed and an empty result is returned. For
            // example, a device listing that hangs for more than 15 seconds yields no devices.
            if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) != exited)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return "";
            }

            return stderr ? await errorTask : await outputTask;
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, Path.GetFileName(exe) + " çalıştırılamadı.");
            return "";
        }
    }

    /// <summary>Ses izi penceresini açar; seçim öğeye kaydolur.</summary>
    private async void AudioTrackDialog(PlaylistItem item)
    {
        try
        {
            // Probing runs before the dialog opens, so the window gets the current track list
            // along with the item's saved stream and map.
            var streams = await ProbeAudioStreamsAsync(item.FilePath);
            var window = new AudioTrackWindow(GetPlaylistItemFullDisplayName(item), streams, item.AudioStream, item.AudioMap)
            {
                Owner = this
            };
            if (window.ShowDialog() == true)
            {
                // A cancelled dialog changes nothing. An accepted one is validated, and a
                // validation error is shown as a warning.
                var error = SetItemAudio(item, window.SelectedStream, window.SelectedMap);
                if (error != null)
                {
                    ShowAlarm(error, AlarmLevel.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Ses izi penceresi açılamadı.");
        }
    }

    /// <summary>Öğenin ses izi ayarını kaydeder; çalan öğede bir sonraki oynatmada geçerli olur.</summary>
    private string? SetItemAudio(PlaylistItem item, int stream, string map)
    {
        // -1 means the default track; 0 to 63 pick a zero-based audio stream. The log shows it
        // one-based, so stream 2 is logged as track 3.
        if (stream < -1 || stream > 63)
        {
            return "Ses izi geçersiz.";
        }
        map = (map ?? "").Trim();
        // A blank map means the default mapping. Any other text must parse as a channel map, such
        // as "3:4".
        if (map.Length > 0 && !AudioRouting.TryParseMap(map, out _, out _))
        {
            return "Kanal eşlemesi geçersiz (ör. 3:4).";
        }

        item.AudioStream = stream;
        item.AudioMap = map;
        AppLog.Info($"Ses izi: {GetPlaylistItemFullDisplayName(item)} → iz {(stream >= 0 ? (stream + 1).ToString() : "varsayılan")}, eşleme {(map.Length == 0 ? "varsayılan" : map)}");
        // The engine is not changed here, so a playing item only picks up the new track on its
        // next play.
        if (ReferenceEquals(item, _currentPlayingItem))
        {
            ShowAlarm("Ses ayarı yayındaki öğede bir sonraki oynatmada geçerli olur.", AlarmLevel.Info);
        }
        // The next item may already be prepared with the old audio settings, so it is invalidated
        // before the list is recalculated and the session is saved.
        InvalidatePreparedNext();
        RecalculatePlaylist();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>
    /// Son dakika haberi: haber sıradaki oynatmada yayına alınır (geçiş kuralları uygulanır);
    /// Kesilen video, kalınan konumdan devam etmek üzere hemen peşine yazılır. Başarıda null, hata durumunda açıklama döner.
    /// </summary>
    private async Task<string?> BreakingNewsAsync(PlaylistItem haber)
    {
        if (!_engine.IsConnected)
        {
            return "Yayın motoru bağlı değil.";
        }
        if (ReferenceEquals(haber, _currentPlayingItem))
        {
            return "Bu öğe zaten yayında.";
        }
        if (!_playlistItems.Contains(haber))
        {
            return "Öğe listede bulunamadı.";
        }

        var kesilen = _currentPlayingItem;
        // The news item is removed before the insert position is worked out, so the playing item's
        // index already reflects the removal. For example, if the news is at 2 and the playing
        // item at 5, the playing item moves to 4, the news goes to 5 and the resume copy to 6.
        _playlistItems.Remove(haber);
        // Both the news item and the copy are made sequential with no fixed start time, so they
        // play straight away in list order.
        haber.StartMode = "sirali";
        haber.FixedStart = null;
        // With nothing playing, the news goes to the top of the list.
        var insertAt = kesilen != null ? _playlistItems.IndexOf(kesilen) + 1 : 0;
        _playlistItems.Insert(insertAt, haber);

        if (kesilen != null)
        {
            var devam = ClonePlaylistItem(kesilen);
            devam.StartMode = "sirali";
            devam.FixedStart = null;
            var gecen = GetCurrentElapsed().TotalSeconds;
            if (IsLiveSourceItem(kesilen))
            {
                // Canlı kaynak medya oynatımı değildir; kalan süre kadar gösterilir.
                var kalan = GetPlaylistItemEndSeconds(kesilen) - gecen;
                // A live item resumes for the time it had left, at least 1 second. For example, an
                // end time of 600 s and 250.4 s elapsed gives 349.6, which rounds to 350.
                devam.ManualDurationSeconds = (int)Math.Max(1d, Math.Round(kalan));
            }
            else
            {
                // A file item resumes from the elapsed position by trimming its start, never below
                // zero.
                devam.TrimStartSeconds = Math.Max(0d, gecen);
            }
            _playlistItems.Insert(insertAt + 1, devam);
            AppLog.Info($"Son dakika: {GetPlaylistItemFullDisplayName(haber)} yayına alınıyor; {GetPlaylistItemFullDisplayName(kesilen)} {TimeSpan.FromSeconds(gecen):hh\\:mm\\:ss} konumundan devam edecek.");
        }

        InvalidatePreparedNext();
        RecalculatePlaylist();
        // A false result means another transport action holds the lock. The list keeps the new
        // order, and the caller gets a retry message.
        if (!await RunTransportAsync("Son dakika", () => PlayNextItemCoreAsync(false)))
        {
            return "Başka bir geçiş sürüyor, birazdan tekrar deneyin.";
        }

        ShowAlarm("SON DAKİKA yayında: " + haber.DisplayTitle + (kesilen != null ? " (kesilen öğe ardından kaldığı yerden sürecek)" : ""), AlarmLevel.Info);
        SavePlayoutSessionState();
        return null;
    }

    #region Yayın kalite koruması: siyah/donma/sessizlik izleme

    /// <summary>Sağlık ölçümlerine abone olur ve saniyelik denetleyiciyi çalıştırır.</summary>
    private void StartBroadcastHealthMonitor()
    {
        // Removing the handler before adding it means that calling this method again does not
        // subscribe twice.
        _oscVuMeterService.HealthValue -= OnHealthValue;
        _oscVuMeterService.HealthValue += OnHealthValue;
        _healthTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _healthTimer.Tick -= HealthTimer_Tick;
        _healthTimer.Tick += HealthTimer_Tick;
        _healthTimer.Start();
    }

    /// <summary>
    /// Stores the latest value for each key and the time of the update, which the tick uses to
    /// detect a stalled feed.
    /// </summary>
    private void OnHealthValue(string key, double value)
    {
        _healthValues[key] = value;
        _healthLastUpdateUtc = DateTime.UtcNow;
    }

    private async Task EnsureBroadcastHealthConsumerAsync()
    {
        if (!_engine.IsConnected)
        {
            return;
        }
        try
        {
            // Adds a health consumer on channel 1 at index 701. A rejection is logged only once,
            // and exceptions are ignored.
            var result = await _engine.SendAsync("ADD 1-701 SELVABEX_HEALTH");
            if (!IsEngineSuccess(result) && !_healthConsumerWarned)
            {
                _healthConsumerWarned = true;
                AppLog.Warn("Yayın sağlığı ölçümü başlatılamadı (yayın motoru SELVABEX_HEALTH'i tanımıyor olabilir): " + result.Trim());
            }
        }
        catch { }
    }

    /// <summary>
    /// A key that has never been reported reads as 0, which is below any positive threshold, so it
    /// raises no alarm.
    /// </summary>
    private double HealthValueOf(string key) => _healthValues.TryGetValue(key, out var value) ? value : 0d;

    private void HealthTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            var safety = _appSettings?.PlayoutSafety;
            if (safety is null || !safety.HealthMonitorEnabled || !_engine.IsConnected)
            {
                return;
            }
            // Ölçumler 1 sn’de bir akıyor; 5 sn’den uzun susarsa (tüketici bağlantısı düştüyse) alarm üretme.
            if (DateTime.UtcNow - _healthLastUpdateUtc > TimeSpan.FromSeconds(5))
            {
                return;
            }

            var current = _currentPlayingItem;
            // Alarms are only raised while an item is on air and not paused, so a paused or empty
            // program does not trigger them.
            var programActive = current != null && !_isPaused;
            var black = HealthValueOf("black_seconds");
            var freeze = HealthValueOf("frozen_seconds");
            var silence = HealthValueOf("silent_seconds");
            var isImage = current != null && string.Equals(current.MediaType, "image", StringComparison.OrdinalIgnoreCase);
            var isLive = current != null && IsLiveSourceItem(current);
            // Silence is only judged when there should be sound: a live source or an item with an
            // audio codec, program audio not muted, program volume above 0, and the item's own
            // volume above 0.
            var hasAudioPath = current != null && (isLive || !string.IsNullOrWhiteSpace(current.AudioCodec));
            var audioExpected = !_programMuted && _programVolume > 0d && (current == null || current.VideoVolume > 0d);

            // Each threshold of 0 or less turns its alarm off. For example, with a 10 s silence
            // limit, a silence reading of 12 raises the alarm once, and a later reading under 10
            // clears it with a recovery notice.
            UpdateHealthAlarm(ref _healthBlackAlarm,
                programActive && safety.BlackAlarmSeconds > 0 && black >= safety.BlackAlarmSeconds,
                $"YAYIN SİYAH: program çıkışı {black:0} saniyedir siyah ({current?.DisplayTitle}).",
                "Yayın çıkışında görüntü geri geldi (siyah bitti).");
            // Freeze is not checked for still images, which never change, or while the picture has
            // been black for 1 s or more, which is left to the black alarm.
            UpdateHealthAlarm(ref _healthFreezeAlarm,
                programActive && !isImage && black < 1d && safety.FreezeAlarmSeconds > 0 && freeze >= safety.FreezeAlarmSeconds,
                $"YAYIN DONDU: program görüntüsü {freeze:0} saniyedir değişmiyor ({current?.DisplayTitle}).",
                "Yayın görüntüsü yeniden akıyor (donma bitti).");
            UpdateHealthAlarm(ref _healthSilenceAlarm,
                programActive && hasAudioPath && audioExpected && safety.SilenceAlarmSeconds > 0 && silence >= safety.SilenceAlarmSeconds,
                $"YAYIN SESSİZ: program sesi {silence:0} saniyedir yok ({current?.DisplayTitle}).",
                "Yayın sesi geri geldi (sessizlik bitti).");
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Yayın sağlığı denetimi hatası.");
        }
    }

    /// <summary>
    /// Fires only on changes: one warning when the condition becomes true and one info notice when
    /// it becomes false, with the ref flag remembering the current state between ticks.
    /// </summary>
    private void UpdateHealthAlarm(ref bool active, bool condition, string alarmMessage, string recoveredMessage)
    {
        if (condition && !active)
        {
            active = true;
            ShowAlarm(alarmMessage, AlarmLevel.Warning);
        }
        else if (!condition && active)
        {
            active = false;
            ShowAlarm(recoveredMessage, AlarmLevel.Info);
        }
    }

    #endregion

    #region Renk/ajans dekoratörü önbelleği & ön oynat gönderimi

    /// <summary>
    /// Renk komutları için önbellek anahtarı: "kanal-katman|alan" (ör. "MIXER 1-10 COLOR …" → "1-10|COLOR").
    /// Diğer komutlar için boş döner; bunlar önbelleklenmez.
    /// </summary>
    internal static string ColorCommandCacheKey(string command)
    {
        // Splits into at most 4 parts, so any text after the field stays in the fourth part. For
        // example, "MIXER 1-10 LUT x y" gives "1-10|LUT", while "MIXER 1-10 VOLUME 0.5" gives ""
        // because VOLUME is not one of the four cached fields.
        var parts = (command ?? "").Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 && string.Equals(parts[0], "MIXER", StringComparison.Ordinal)
               && (parts[2] == "COLOR" || parts[2] == "EFFECTS" || parts[2] == "LUT" || parts[2] == "CHROMA")
            ? parts[1] + "|" + parts[2]
            : "";
    }

    /// <summary>
    /// Renk komutlarını seçilen katmana gönderir; aynı katmana son gönderilenle aynı komut yeniden gönderilmez.
    /// Ön izleme kanalı (5) önbelleğe alınmaz. Başarısız gönderim önbelleğe yazılmaz.
    /// </summary>
    private async Task SendColorGradeCommandsAsync(string channelLayer, ColorExtras? extras)
    {
        // Commands for channel 5 are never cached, so every one of them is sent.
        var cacheable = !channelLayer.StartsWith("5-", StringComparison.Ordinal);
        foreach (var c in ColorGrade.Commands(channelLayer, extras))
        {
            var key = cacheable ? ColorCommandCacheKey(c) : "";
            // A command is skipped only when it exactly matches the last command that succeeded on
            // the same channel-layer and field.
            if (key.Length > 0 && _colorCommandCache.TryGetValue(key, out var last)
                && string.Equals(last, c, StringComparison.Ordinal))
            {
                continue;
            }
            string result;
            try
            {
                result = await _engine.SendAsync(c);
            }
            catch
            {
                // If the send throws, the cached entry is removed before the exception is
                // rethrown, so the next call sends this command again instead of trusting a state
                // that is now unknown.
                if (key.Length > 0)
                {
                    _colorCommandCache.Remove(key);
                }
                throw;
            }
            if (key.Length > 0)
            {
                if (IsEngineSuccess(result))
                {
                    _colorCommandCache[key] = c;
                }
                else
                {
                    _colorCommandCache.Remove(key);
                }
            }
        }
    }

    /// <summary>Önbellekten bir kanalı ya da katmanı (kanal verilmezse tümünü) siler; sonraki gönderim yeniden uygulanır.</summary>
    private void InvalidateColorCommandCache(int? channel = null, int? layer = null)
    {
        if (channel == null)
        {
            _colorCommandCache.Clear();
            return;
        }
        // Channel-only prefixes end in "-" and channel-layer prefixes end in "|". So channel 1
        // matches "1-10|COLOR" but not "11-10|COLOR", and layer 10 matches "1-10|…" but not
        // "1-100|…".
        var prefix = layer == null ? channel + "-" : channel + "-" + layer + "|";
        // The matching keys are copied into a list first, because the dictionary can't be changed
        // while it is being enumerated.
        foreach (var key in _colorCommandCache.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
        {
            _colorCommandCache.Remove(key);
        }
    }

    /// <summary>Öğenin renk ayarlarını PLAY öncesi ana video katmanına gönderir.</summary>
    private async Task SendMainVideoColorBeforePlayAsync(PlaylistItem? item)
    {
        if (item == null || !_engine.IsConnected)
        {
            return;
        }
        try
        {
            // Layer 1-10 is the main video layer that the filler commands also load and play. A
            // failed send is only logged, so playback goes on.
            await SendColorGradeCommandsAsync("1-10", ColorExtras.From(item));
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Ana video renk ayarları PLAY öncesi gönderilemedi.");
        }
    }

    #endregion

    #region Dolgu klasörü sırası (liste kesintide zincirleme oynatır)

    private List<string> GetFillerFolderFiles()
    {
        // A path that is a file, a missing folder or any I/O error gives an empty list. Otherwise
        // the supported videos at the top level of the folder are returned, sorted by name
        // ignoring case.
        var folder = (SafetySettings.FillerPath ?? "").Trim();
        try
        {
            if (folder.Length == 0 || File.Exists(folder) || !Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsSupportedVideoFile)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private string? PeekNextFillerFile(string current)
    {
        var files = GetFillerFolderFiles();
        // With fewer than two files there is nothing to chain, so null is returned.
        if (files.Count < 2)
        {
            return null;
        }
        var index = files.FindIndex(f => string.Equals(f, current, StringComparison.OrdinalIgnoreCase));
        // Wraps around to the start. With 3 files and the current one at index 2, (2+1)%3 gives
        // index 0. A current file not in the folder gives FindIndex -1, and so index 0.
        return files[(index + 1) % files.Count];
    }

    private async Task StartFillerSequenceAsync(string playing, string? next)
    {
        // Any earlier sequence is stopped and its queued file cleared before a new one starts.
        StopFillerSequence();
        if (next == null)
        {
            return;
        }
        await QueueFillerAsync(next);
        // The timer is created once and reused. It checks the layer every 2 seconds, and the
        // handler is removed before it is added so that it is never attached twice.
        _fillerSequenceTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _fillerSequenceTimer.Tick -= FillerSequenceTimer_Tick;
        _fillerSequenceTimer.Tick += FillerSequenceTimer_Tick;
        _fillerSequenceTimer.Start();
    }

    private void StopFillerSequence()
    {
        _fillerSequenceTimer?.Stop();
        _fillerQueuedFile = null;
    }

    private async Task QueueFillerAsync(string file)
    {
        // Paths are sent with forward slashes and quoted. The file counts as queued only when the
        // engine accepts it, and a refusal clears the queued file.
        var loaded = await _engine.SendAsync("LOADBG 1-10 " + Amcp.Quote(file.Replace("\\", "/")) + " AUTO");
        if (Amcp.IsSuccess(loaded))
        {
            _fillerQueuedFile = file;
        }
        else
        {
            _fillerQueuedFile = null;
            AppLog.Warn("Sıradaki dolgu hazırlanamadı (" + Path.GetFileName(file) + "): " + loaded.Trim());
        }
    }

    private async void FillerSequenceTimer_Tick(object? sender, EventArgs e)
    {
        // A running transport action or an earlier tick still in progress skips this tick. The
        // timer is stopped only when filler mode has ended.
        if (!_fillerActive || _fillerSequenceBusy || !_engine.IsConnected || _transportBusy)
        {
            if (!_fillerActive)
            {
                StopFillerSequence();
            }
            return;
        }

        _fillerSequenceBusy = true;
        try
        {
            // The INFO reply is HTML-decoded before the tag searches below, which look for the
            // plain XML tags.
            var info = WebUtility.HtmlDecode(await _engine.SendAsync("INFO 1-10") ?? "");
            // Filler mode can end while INFO is awaited, so it is checked again before anything is
            // queued.
            if (!_fillerActive)
            {
                return;
            }
            var fg = LayerPath(info, "foreground");
            var bg = LayerPath(info, "background");
            var queued = _fillerQueuedFile;

            // The queued file now in the foreground means the engine has moved on to it, so the
            // file after it is queued. The folder is read on a worker thread so that the disk
            // access does not block the UI.
            if (queued != null && SameMedia(fg, queued))
            {
                var next = await Task.Run(() => PeekNextFillerFile(queued));
                if (next != null && _fillerActive)
                {
                    AppLog.Info("Dolgu sıradaki videoya geçti: " + Path.GetFileName(queued));
                    ProgramTitleText.Text = Path.GetFileNameWithoutExtension(queued);
                    await QueueFillerAsync(next);
                }
            }
            else
            {
                // Acts only when nothing is loaded in the background. If the foreground is empty
                // or paused, the target, which is the queued file or else the first file, is
                // played directly and its successor queued. If a clip is playing with nothing
                // queued, the file after it in the folder is queued, or the first file if the clip
                // is not in the folder.
                if (bg.Length == 0)
                {
                    var current = queued ?? (fg.Length > 0 ? fg : null);
                    var files = await Task.Run(GetFillerFolderFiles);
                    if (files.Count >= 2)
                    {
                        var target = queued ?? files[0];
                        if (fg.Length == 0 || info.Contains("<paused>true</paused>", StringComparison.OrdinalIgnoreCase))
                        {
                            await _engine.SendAsync("PLAY 1-10 " + Amcp.Quote(target.Replace("\\", "/")));
                            ProgramTitleText.Text = Path.GetFileNameWithoutExtension(target);
                            var next = PeekNextFillerFile(target);
                            if (next != null)
                            {
                                await QueueFillerAsync(next);
                            }
                        }
                        else if (queued == null && current != null)
                        {
                            var item = files.FirstOrDefault(f => SameMedia(current, f));
                            var next = item != null ? PeekNextFillerFile(item) : files[0];
                            if (next != null)
                            {
                                await QueueFillerAsync(next);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("Dolgu sırası denetlenemedi: " + ex.Message);
        }
        finally
        {
            _fillerSequenceBusy = false;
        }
    }

    /// <summary>
    /// Searches from the first "&lt;layer_10&gt;" tag onward, or the whole text if there is none,
    /// for the first block of the given part, and returns its first path value trimmed. It returns
    /// "" when the block or the path is missing.
    /// </summary>
    private static string LayerPath(string info, string part)
    {
        var layer = info.IndexOf("<layer_10>", StringComparison.Ordinal);
        var scope = layer >= 0 ? info[layer..] : info;
        var start = scope.IndexOf("<" + part + ">", StringComparison.Ordinal);
        if (start < 0)
        {
            return "";
        }
        var end = scope.IndexOf("</" + part + ">", start, StringComparison.Ordinal);
        var block = end > start ? scope.Substring(start, end - start) : scope[start..];
        var match = System.Text.RegularExpressions.Regex.Match(block, "<path>([^<]*)</path>");
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    private static bool SameMedia(string enginePath, string file)
    {
        if (string.IsNullOrWhiteSpace(enginePath) || string.IsNullOrWhiteSpace(file))
        {
            return false;
        }
        // Only file names without extension are compared, ignoring case. For example,
        // "FILLER/clip_a" matches "D:\\filler\\clip_a.mp4" because both give "clip_a". An empty
        // name never matches.
        var engineName = Path.GetFileNameWithoutExtension(enginePath.Replace("/", "\\"));
        var fileName = Path.GetFileNameWithoutExtension(file);
        return engineName.Length > 0 && string.Equals(engineName, fileName, StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Yerleşik IPTV/YouTube canlı sigorta yayını

    private void StartLiveFailoverWatch()
    {
        _liveFailoverTimer.Tick += async (_, _) => await LiveFailoverTickAsync();
        _liveFailoverTimer.Start();
    }

    private bool IsFailoverEligible(PlaylistItem? item)
    {
        // Only live sources that are not web sources qualify. YouTube watch links and names
        // starting with stream:, vod: or page: are excluded.
        if (!IsLiveSourceItem(item) || IsWebSourceItem(item))
        {
            return false;
        }
        var engineName = item!.EngineName ?? "";
        if (YouTubeLive.WatchUrlOf(engineName) != null
            || engineName.StartsWith("stream:", StringComparison.OrdinalIgnoreCase)
            || engineName.StartsWith("vod:", StringComparison.OrdinalIgnoreCase)
            || engineName.StartsWith("page:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    /// <summary>Katmanın INFO yanıtından sinyal durumunu ve oynatma konumunu (kare sayısı ya da saniye) okur.</summary>
    /// <returns>Sinyal bilinmiyorsa null; konum okunamıyorsa NaN. Katman boşsa (false, NaN).</returns>
    private async Task<(bool? hasSignal, double time)> LiveLayerStateAsync(string channelLayer)
    {
        string info;
        try
        {
            info = await _engine.SendAsync("INFO " + channelLayer);
        }
        catch
        {
            return (null, double.NaN);
        }
        // The layer number is the text after the first "-". For example, "1-20" gives layer 20.
        var layerNumber = int.Parse(channelLayer[(channelLayer.IndexOf('-') + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        var matches = System.Text.RegularExpressions.Regex.Matches(info, $"<layer_{layerNumber}>(.*?)</layer_{layerNumber}>", System.Text.RegularExpressions.RegexOptions.Singleline);
        var fg = "";
        // When several blocks for the layer are found, the last one with a foreground block
        // supplies the value.
        foreach (System.Text.RegularExpressions.Match m in matches)
        {
            var match = System.Text.RegularExpressions.Regex.Match(m.Groups[1].Value, "<foreground>(.*)</foreground>", System.Text.RegularExpressions.RegexOptions.Singleline);
            if (match.Success)
            {
                fg = match.Groups[1].Value;
            }
        }
        // A missing foreground, or one that reports an empty producer, is a definite "no signal"
        // with no position.
        if (fg.Length == 0 || fg.Contains("<producer>empty</producer>", StringComparison.Ordinal))
        {
            return (false, double.NaN);
        }

        bool? signal = null;
        var signalMatch = System.Text.RegularExpressions.Regex.Match(fg, "<has_signal>(true|false)</has_signal>");
        if (signalMatch.Success)
        {
            signal = signalMatch.Groups[1].Value == "true";
        }
        // A frame count takes priority over a time in seconds, so callers should compare positions
        // only with values from the same source.
        var frameMatch = System.Text.RegularExpressions.Regex.Match(fg, "<frames>(\\d+)</frames>");
        if (frameMatch.Success)
        {
            return (signal, double.Parse(frameMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        var timeMatch = System.Text.RegularExpressions.Regex.Match(fg, "<time>([-\\d.eE+]+)</time>");
        // The time is parsed with invariant culture and float syntax, so exponent forms are
        // accepted. A time that can't be read leaves the position as NaN.
        if (timeMatch.Success && double.TryParse(timeMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var timeSeconds))
        {
            return (signal, timeSeconds);
        }
        return (signal, double.NaN);
    }

    #endregion

}
