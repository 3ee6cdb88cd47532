// Otomatik altyazı + dublaj: konuşma servisinden gelen satırları altyazıya koyar;
// dublajda çeviriyi sese çevirip ayrı katmanda çalar.
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// When no speech settings exist, a fresh default object is returned on every access, so
    /// changes made to it are not kept.
    /// </summary>
    private SpeechSettings SpeechConfig => _appSettings?.Speech ?? new SpeechSettings();
    private bool DubDuckActive => _speechOn && SpeechConfig.Dub;

    /// <summary>
    /// The duck level is clamped to the range −40 to 0 dB. For example, a setting of −50 is sent as
    /// −40.
    /// </summary>
    private string DubDuckCommand() =>
        $"MIXER 1 DUCK {DubLayer} {AudioRouting.Db(Math.Clamp(SpeechConfig.DubDuckDb, -40, 0))} -80 40 700";

    /// <summary>
    /// While dubbing is active, the dub duck replaces the normal announcer duck.
    /// </summary>
    private string CurrentDuckCommand() =>
        DubDuckActive ? DubDuckCommand() : AudioRouting.DuckCommand(AudioSettings, _announcerOn);

    private async void AutoCaptionButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the toggle, and finally shows the real _speechOn state
        // even if switching failed.
        AutoCaptionButton.IsEnabled = false;
        try
        {
            var error = await SetSpeechOnAsync(!_speechOn);
            if (error != null) ShowAlarm("Otomatik altyazı: " + error, AlarmLevel.Warning);
        }
        finally
        {
            AutoCaptionButton.IsEnabled = true;
            SetTopButtonState(AutoCaptionButton, _speechOn);
        }
    }

    private async Task SpeechLoopAsync(CancellationToken ct)
    {
        // son is the poll cursor, and each poll continues from the last value the service
        // returned.
        long son = 0;
        var ilk = true;
        while (!ct.IsCancellationRequested)
        {
            SpeechPoll poll;
            try
            {
                poll = await _speech.PollAsync("playout", son, ct);
                son = poll.Last;
                // Lines from the first poll predate this session, so they are not shown. The
                // silence check and dub tick still run for that poll.
                var eskiMesaj = ilk;
                ilk = false;
                // Unwrap makes the loop wait for the async UI work, so polls never overlap a
                // running dub tick.
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (!_speechOn) return;
                    if (!eskiMesaj)
                        foreach (var line in poll.Lines) OnSpeechLine(line);
                    CaptionSilenceCheck(poll.SilenceMs, poll.Draft != null);
                    // Speech counts as present when there is a real draft or any poll line with
                    // non-empty text.
                    await DubTickAsync(SpeechText.IsRealDraft(poll.Draft) ||
                                       poll.Lines.Any(l => l.Text.Length > 0));
                }).Task.Unwrap();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Konuşma servisi okunamadı.");
                // On an error the loop waits 2 s, and ContinueWith absorbs any cancellation so the
                // loop condition handles it.
                await Task.Delay(2000, ct).ContinueWith(_ => { });
            }
            // 250 ms between polls; cancellation ends the loop.
            try { await Task.Delay(250, ct); }
            catch { break; }
        }
    }

    private void OnSpeechLine(SpeechLine l)
    {
        var cfg = SpeechConfig;
        var altyazi = l.In(cfg.CaptionLanguage);
        if (cfg.Captions && altyazi.Length > 0)
        {
            // The caption stays up for 0.3 s per word, clamped to between 2 and 6 s. For example,
            // 12 words hold for 3.6 s and 3 words hold for 2 s.
            SetLiveCaption(altyazi, 30);
            _captionFromSpeech = true;
            _shownDraft = null;
            // Altyazı kelime sayısına göre 2–6 sn ekranda tutulur.
            _captionKeepUntil = DateTime.UtcNow.AddSeconds(
                Math.Clamp(altyazi.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length * 0.3, 2.0, 6.0));
        }
        if (cfg.Dub)
        {
            var dublaj = l.In(cfg.DubLanguage);
            if (dublaj.Length > 0)
                _ = SynthesizeDubAsync(dublaj, cfg.DubLanguage, cfg.DubVoice);
        }
    }

    /// Konuşma sustuğunda ve tutma süresi dolduğunda altyazıyı kaldırır.
    private void CaptionSilenceCheck(long silenceMs, bool draftPending)
    {
        // Nothing is cleared while a draft is pending or while the caption did not come from
        // speech.
        if (!_captionFromSpeech | draftPending) return;
        var now = DateTime.UtcNow;
        // The caption clears after more than 1.2 s of silence once the hold time has passed, or
        // 3.5 s after the hold time regardless of silence.
        if ((silenceMs > 1200 && now > _captionKeepUntil) || now > _captionKeepUntil.AddSeconds(3.5))
        {
            SetLiveCaption(null, 6);
            _captionFromSpeech = false;
            _shownDraft = null;
        }
    }

    /// Metni seslendirir ve çıkan ses dosyasını dublaj kuyruğuna ekler.
    private async Task SynthesizeDubAsync(string text, string lang, string voice)
    {
        try
        {
            var wav = await _speech.SynthesizeAsync(text, lang, voice);
            if (wav is null) return;
            await Dispatcher.InvokeAsync(() =>
            {
                // The file is enqueued on the UI thread, and only if speech is still on, so audio
                // synthesized after speech was switched off is dropped.
                if (_speechOn) _dubQueue.Enqueue(wav.Value);
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Dublaj seslendirilemedi.");
        }
    }

    /// Kuyruktaki dublajı çalar; konuşma sürerken tetik tonunu açık tutar, uzun sessizlikte katmanı temizler.
    private async Task DubTickAsync(bool asrSpeech)
    {
        var cfg = SpeechConfig;
        // _dubBusy stops overlapping ticks while an engine call is awaited.
        if (!_speechOn || !cfg.Dub || _dubBusy) return;
        if (asrSpeech) _lastAsrSpeech = DateTime.UtcNow;
        var silenceSec = (DateTime.UtcNow - _lastAsrSpeech).TotalSeconds;
        _dubBusy = true;
        try
        {
            var playing = DateTime.UtcNow < _dubPlayingUntil;
            // 1) Çalan dublaj yoksa kuyruktaki en yeni parçalardan birini çal.
            if (!playing && _dubQueue.Count > 0)
            {
                while (_dubQueue.Count > 2) _dubQueue.Dequeue();
                var (wavPath, sure) = _dubQueue.Dequeue();
                var r = await _engine.SendAsync($"PLAY 1-{DubLayer} {Amcp.Quote(wavPath.Replace('\\', '/'))}");
                if (IsEngineSuccess(r))
                {
                    // Playback is treated as lasting the clip duration (at least 0.5 s) plus 0.1
                    // s. The tone is queued behind the clip so the layer keeps playing after it
                    // ends.
                    _dubPlayingUntil = DateTime.UtcNow.AddSeconds(Math.Max(0.5, sure) + 0.1);
                    if (_dubTone != null) await _engine.SendQuietAsync($"LOADBG 1-{DubLayer} {Amcp.Quote(_dubTone.Replace('\\', '/'))} LOOP AUTO");
                    _dubHold = true;
                }
                return;
            }
            // 2) Konuşma sürüyorsa tetik tonunu döngüde çal; 6 sn sessizlikte katmanı temizle.
            if (!_dubHold && silenceSec < 1.0 && !playing && _dubTone != null)
            {
                var r = await _engine.SendAsync($"PLAY 1-{DubLayer} {Amcp.Quote(_dubTone.Replace('\\', '/'))} LOOP");
                if (IsEngineSuccess(r)) { _dubHold = true; return; }
            }
            else if (_dubHold && !playing && _dubQueue.Count == 0 && silenceSec > 6.0)
            {
                await _engine.SendQuietAsync($"CLEAR 1-{DubLayer}");
                _dubHold = false;
            }
        }
        finally { _dubBusy = false; }
    }

    // Dublaj katmanı için 2 sn'lik, çok düşük seviyeli 25 Hz stereo tetik tonu (48 kHz, 16 bit) yazar.
    private static string? EnsureDubToneFile()
    {
        try
        {
            var dizin = Path.Combine(Path.GetTempPath(), "selvabex-playout");
            Directory.CreateDirectory(dizin);
            var yol = Path.Combine(dizin, "dublaj-tetik.wav");
            // An existing file is reused as is, without checking its contents.
            if (File.Exists(yol)) return yol;
            const int orn = 96000;
            using var w = new BinaryWriter(File.Create(yol));
            // Standard PCM WAV header. The 96000 frames of 4 bytes each make 384000 data bytes,
            // and the RIFF size field is 36 plus that.
            w.Write("RIFF"u8); w.Write(36 + orn * 4);
            w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
            // PCM format 1, 2 channels, 48000 Hz, byte rate 192000, block align 4, 16 bits per
            // sample.
            w.Write((short)1); w.Write((short)2); w.Write(48000); w.Write(48000 * 4);
            w.Write((short)4); w.Write((short)16); w.Write("data"u8); w.Write(orn * 4);
            for (var i = 0; i < orn; i++)
            {
                // Amplitude 16 out of a 32767 full scale. A 25 Hz cycle spans 1920 samples, and
                // the same sample is written to both channels.
                var v = (short)Math.Round(16 * Math.Sin(2 * Math.PI * 25 * i / 48000.0));
                w.Write(v); w.Write(v);
            }
            return yol;
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Dublaj tetik tonu yazılamadı.");
            // Returns null on failure. The dub code checks _dubTone for null before using the
            // tone.
            return null;
        }
    }
}
