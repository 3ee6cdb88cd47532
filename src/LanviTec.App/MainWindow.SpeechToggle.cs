using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Security;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    #region AI auto captions / dub (Speech service)

    /// <summary>
    /// Turns automatic captions + optional dubbing on/off. ON starts the Speech Service,
    /// opens a program audio feed into it on the caption layer and, with dubbing, ducks the
    /// program audio and warms up the dub voice; OFF tears all of that down.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> SetSpeechOnAsync(bool on)
    {
        // Snapshot the config at call time so every step below works with the same settings.
        var cfg = SpeechConfig;

        // The flag is cleared before the loop is cancelled, so nothing the loop does while it
        // winds down sees the feature as still on.
        if (!on)
        {
            _speechOn = false;
            // Cancel can throw if the source was already disposed; OFF must still get through the
            // rest of the teardown.
            try { _speechCts?.Cancel(); } catch { }
            // Same layer id as the ADD below that opens the feed.
            await _engine.SendQuietAsync("REMOVE 6-1300");
            await _engine.SendQuietAsync($"CLEAR 1-{DubLayer}");
            if (_speech != null) await _speech.StopSessionAsync("playout");
            await _engine.SendQuietAsync(CurrentDuckCommand()); // duck off
            _dubQueue.Clear();
            _dubHold = false;
            _dubPlayingUntil = DateTime.MinValue;
            // The caption is cleared only if the speech loop put it there, so a caption set by
            // hand stays on air.
            if (_captionFromSpeech) { SetLiveCaption(null, 6, fromSpeech: false); _captionFromSpeech = false; }
            _shownDraft = null;
            AppLog.Info("Otomatik altyazı kapatıldı.");
            return null;
        }

        if (!_engine.IsConnected) return "Yayın motoru bağlı değil.";
        // The client is built once, so its port is taken from the config at the first ON only.
        _speech ??= new SpeechClient(cfg.ServicePort);

        // Make sure the Speech Service process is actually running before opening the feed.
        string? serviceError = await _speech.EnsureRunningAsync();
        if (serviceError != null) return serviceError;

        if (!await EnsureCleanProgramFeedAsync())
            return "Temiz program kanalı açılamadı.";

        // Only the target language passes are listed; Turkish is the source language.
        var langs = new List<string>();
        // With caption language "tr" and no dub, the list stays empty and the session gets only
        // the source language.
        if (cfg.CaptionLanguage != "tr") langs.Add(cfg.CaptionLanguage);
        if (cfg.Dub && cfg.DubLanguage != "tr") langs.Add(cfg.DubLanguage);
        try
        {
            // The session must exist before the engine connects to the audio port, so this comes
            // before the ADD.
            await _speech.StartSessionAsync("playout", cfg.AudioPort, lang: "tr",
                translations: langs, captionLang: cfg.CaptionLanguage);
        }
        catch (Exception ex)
        {
            return "Konuşma servisi oturumu açılamadı: " + ex.Message;
        }

        // 16 kHz mono for the model: the first two program channels averaged.
        // "-vn": only the audio is sent to the Speech Service.
        string add = $"ADD 6-1300 STREAM {Amcp.Quote($"tcp://127.0.0.1:{cfg.AudioPort}")} " +
                     "-vn -codec:a pcm_s16le -filter:a \"pan=mono|c0=0.5*c0+0.5*c1,aresample=16000\" -format s16le";
        // The pan filter averages the first two channels, e.g. L=0.8, R=0.2 gives 0.5, then
        // resamples to 16000 Hz.
        string addResult = await _engine.SendAsync(add);
        if (!IsEngineSuccess(addResult))
        {
            // Feed never opened: don't leave the Speech Service running with a session the
            // engine never sees.
            await _speech.StopSessionAsync("playout");
            return "Motor sesi konuşma servisine gönderemedi: " + addResult.Trim();
        }
        // Set only once the feed is open, so every early return above leaves it false.
        _speechOn = true;

        if (cfg.Dub)
        {
            // The tone file is made once and reused on later ONs.
            if (_dubTone == null) _dubTone = EnsureDubToneFile();
            await _engine.SendQuietAsync(DubDuckCommand());
            // Not awaited: ON returns while the dub voice warms up, and any failure there does not
            // reach the caller.
            _ = _speech.WarmUpDubAsync();
        }

        // A fresh token source for each ON; OFF cancels the one held here to stop the loop.
        _speechCts = new CancellationTokenSource();
        _ = SpeechLoopAsync(_speechCts.Token);
        AppLog.Info($"Otomatik altyazı açıldı: altyazı {cfg.CaptionLanguage}" +
            (cfg.Dub ? $", dublaj {cfg.DubLanguage} / {cfg.DubVoice}" : ""));
        return null;
    }
    #endregion
}
