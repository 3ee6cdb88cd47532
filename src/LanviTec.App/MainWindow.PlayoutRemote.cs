/*
 * Serves the web remote. It turns the playlist into anonymous objects for the remote client, and
 * it carries out remote commands for transport, overlays, captions, accessibility, audio, start
 * times, list edits and bulk KJ application. The client names an item by the object's identity
 * hash, and FindPlaylistItemByRef matches that hash back to the live object. Most commands return
 * null on success or a user-facing message when they refuse. Commands that edit the list call
 * RefreshPlaylistAfterEdit and then SavePlayoutSessionState. If the slot just after the on-air
 * item changes, they call InvalidatePreparedNext first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Remote;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class MainWindow
{
    private object RemoteItem(PlaylistItem item, int index)
    {
        return new
        {
            @ref = RuntimeHelpers.GetHashCode(item),
            sira = index + 1,
            baslik = item.DisplayTitle,
            klasor = item.ParentFolderName,
            tamAd = GetPlaylistItemFullDisplayName(item),
            kategori = item.SafeCategoryName,
            renk = item.CategoryColor,
            kaynak = string.IsNullOrWhiteSpace(item.SourceType) ? "file" : item.SourceType,
            sure = GetPlaylistItemPlayableSeconds(item),
            baslangic = item.StartTime,
            kip = item.StartMode,
            saat = item.FixedStart,
            iz = item.AudioStream,
            esleme = item.AudioMap,
            altyazi = item.SubtitlePath,
            altyaziKip = item.SubtitleMode,
            altyaziVar = !string.IsNullOrWhiteSpace(item.SubtitlePath) || Subtitles.FindFor(item.FilePath) != null,
            yas = item.AgeRating,
            uyarilar = item.ContentWarnings,
            isaretDili = item.SignLanguage,
            sesliBetimleme = item.AudioDescription,
            kucukResim = item.ThumbnailPath,
            notu = item.Note,
            kjSayisi = item.MediaKjItems?.Count(k => k.IsEnabled) ?? 0,
            sorun = item.MediaProblem,
        };
    }

    /// <summary>
    /// The version is read with Interlocked.Read, so the 64-bit counter is read as one value.
    /// yayindaki is currentIndex + 1, so 0 means nothing on air. Example: with the current item at
    /// index 2, yayindaki is 3, items 0 and 1 are oynandi and item 2 is yayinda. If there is no
    /// current item, or it is not in the list, currentIndex is -1 and no item is flagged.
    /// </summary>
    private object BuildRemotePlaylist()
    {
        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        return new
        {
            surum = Interlocked.Read(ref _playlistVersion),
            yayindaki = currentIndex + 1,
            ogeler = _playlistItems.Select((item, i) => new
            {
                oge = RemoteItem(item, i),
                dosyaYolu = item.FilePath,
                yayinda = i == currentIndex,
                oynandi = currentIndex >= 0 && i < currentIndex,
            }).ToList(),
        };
    }

    /// <summary>
    /// Refuses an empty list or a busy transport before calling RunTransportAsync. The title is
    /// captured first so that NotifyNextPressed reports what was on air before the switch. A false
    /// result from RunTransportAsync is reported as not applied, and no notification is sent.
    /// </summary>
    private async Task<string?> RemoteNextAsync()
    {
        if (_playlistItems.Count == 0)
            return "Yayın listesi boş.";
        if (_transportBusy)
            return "Başka bir geçiş sürüyor; birkaç saniye sonra tekrar deneyin.";

        var before = _currentPlayingItem?.DisplayTitle;
        var done = await RunTransportAsync("Sonraki (web)", () => PlayNextItemCoreAsync(false));
        if (done)
            NotifyNextPressed(before, "web");
        return done ? null : "Başka bir geçiş sürüyor; komut uygulanmadı.";
    }

    /// <summary>
    /// Refuses during a network playback fault, when nothing is on air, while filler is playing, or
    /// when already paused. PauseProgramCoreAsync therefore runs only from a playing programme.
    /// </summary>
    private async Task<string?> RemotePauseAsync()
    {
        if (_networkPlaybackFaultActive)
            return "Ağ arızası sonrası devam işlemi masaüstünden yapılmalı.";
        if (_currentPlayingItem == null || _fillerActive)
            return "Durdurulacak yayın yok.";
        if (_isPaused)
            return "Yayın zaten durdurulmuş.";
        await PauseProgramCoreAsync();
        return null;
    }

    /// <summary>
    /// Mirrors the pause checks in reverse: a fault or no current item refuses, and it resumes only
    /// when _isPaused is set.
    /// </summary>
    private async Task<string?> RemoteResumeAsync()
    {
        if (_networkPlaybackFaultActive)
            return "Ağ arızası sonrası devam işlemi masaüstünden yapılmalı.";
        if (_currentPlayingItem == null)
            return "Devam ettirilecek yayın yok.";
        if (!_isPaused)
            return "Yayın zaten oynuyor.";
        await ResumeProgramCoreAsync();
        return null;
    }

    /// <summary>
    /// Checks only the transport busy flag. It calls StopProgramCoreAsync directly, not through
    /// RunTransportAsync.
    /// </summary>
    private async Task<string?> RemoteStopAsync()
    {
        if (_transportBusy)
            return "Başka bir geçiş sürüyor; birkaç saniye sonra tekrar deneyin.";
        await StopProgramCoreAsync();
        return null;
    }

    /// <summary>
    /// ok is set inside the lambda because RunTransportAsync's result only says whether the action
    /// ran. If the action ran but PlayFillerAsync returned false, the settings hint is returned
    /// instead. The requesting user's name goes into the filler reason text.
    /// </summary>
    private async Task<string?> RemoteFillerAsync(ControlRequest r)
    {
        if (_transportBusy)
            return "Başka bir geçiş sürüyor; birkaç saniye sonra tekrar deneyin.";

        bool ok = false;
        if (!await RunTransportAsync("Dolgu (web)", async () =>
            {
                ok = await PlayFillerAsync("Web: " + r.Kullanici + " dolguya geçti");
            }))
            return "Başka bir geçiş sürüyor; komut uygulanmadı.";
        return ok ? null : "Dolgu yayını başlatılamadı (dolgu videosu tanımlı mı? Ayarlar > Yayın Güvenliği).";
    }

    /// <summary>
    /// When "acik" is given and already matches the current state, nothing is toggled and success
    /// is returned, so repeating the command is harmless. Without "acik" the overlay always flips.
    /// Any type other than "live_logo" is compared against the news ticker state. An exception from
    /// the toggle becomes the returned message.
    /// </summary>
    private async Task<string?> RemoteToggleOverlayAsync(string type, JsonObject args)
    {
        bool current = type == "live_logo" ? _liveLogoEnabled : _newsTickerEnabled;
        bool? acik = args["acik"]?.GetValue<bool>();
        if (acik.HasValue && acik.Value == current)
            return null;
        try
        {
            await ToggleFixedOverlayCoreAsync(type);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// error is null only when an item is found. A missing "ref" and a ref that no longer matches
    /// any object get different messages. If two objects share an identity hash, FirstOrDefault
    /// returns the earlier one in the list.
    /// </summary>
    private PlaylistItem? FindPlaylistItemByRef(JsonObject args, out string? error)
    {
        error = null;
        int? refValue = args["ref"]?.GetValue<int>();
        if (!refValue.HasValue)
        {
            error = "Öğe belirtilmedi.";
            return null;
        }
        var found = _playlistItems.FirstOrDefault(x => RuntimeHelpers.GetHashCode(x) == refValue.Value);
        if (found == null)
            error = "Öğe listede bulunamadı (liste bu arada değişmiş olabilir). Listeyi yenileyin.";
        return found;
    }

    /// <summary>
    /// The on-air item cannot be deleted. Both indexes are taken before Remove. If the deleted item
    /// sits right after the on-air one (current 4, deleted 5), it was the prepared next item, so
    /// that preparation is invalidated first.
    /// </summary>
    private string? RemotePlaylistDelete(JsonObject args)
    {
        var item = FindPlaylistItemByRef(args, out var error);
        if (item == null)
            return error;
        if (ReferenceEquals(item, _currentPlayingItem))
            return "Yayındaki öğe web'den silinemez.";

        int index = _playlistItems.IndexOf(item);
        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        if (currentIndex >= 0 && index == currentIndex + 1)
            InvalidatePreparedNext();
        _playlistItems.Remove(item);
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>
    /// Each field falls back to the item's current value when it is absent, so a partial request
    /// changes only the fields it sends. uyarilar replaces the warnings only when it is an array,
    /// and null entries in it become empty strings. The result comes from SetItemAccessibility.
    /// </summary>
    private string? RemotePlaylistAccessibility(JsonObject args)
    {
        var item = FindPlaylistItemByRef(args, out var error);
        if (item == null)
            return error;

        var warnings = (args["uyarilar"] is JsonArray arr
            ? arr.Select(x => x?.GetValue<string>() ?? "").ToList()
            : null) ?? item.ContentWarnings;
        return SetItemAccessibility(item,
            args["altyazi"]?.GetValue<string>() ?? item.SubtitlePath,
            args["kip"]?.GetValue<string>() ?? item.SubtitleMode,
            args["yas"]?.GetValue<string>() ?? item.AgeRating,
            warnings,
            args["isaretDili"]?.GetValue<bool>() ?? item.SignLanguage,
            args["sesliBetimleme"]?.GetValue<bool>() ?? item.AudioDescription);
    }

    /// <summary>
    /// A missing "ac" toggles the current state. The button is then set from _speechOn after the
    /// call, not from the requested value.
    /// </summary>
    private async Task<string?> RemoteAutoCaptionAsync(JsonObject args)
    {
        bool on = args["ac"]?.GetValue<bool>() ?? !_speechOn;
        var result = await SetSpeechOnAsync(on);
        SetTopButtonState(AutoCaptionButton, _speechOn);
        return result;
    }

    /// <summary>
    /// Text is capped at 500 characters, and null text is passed on unchanged. The duration falls
    /// back to 6 seconds when "sure" is missing or not a number.
    /// </summary>
    private string? RemoteLiveCaption(JsonObject args)
    {
        var text = args["metin"]?.GetValue<string>();
        if (text != null && text.Length > 500)
            return "Altyazı en çok 500 karakter olabilir.";
        double seconds = args["sure"] is JsonValue sv && sv.TryGetValue<double>(out var d) ? d : 6d;
        SetLiveCaption(text, seconds, false);
        return null;
    }

    /// <summary>
    /// iz falls back to -1 when it is missing or not an integer. esleme may be null, and both go to
    /// SetItemAudio, whose result is returned.
    /// </summary>
    private string? RemotePlaylistAudio(JsonObject args)
    {
        var item = FindPlaylistItemByRef(args, out var error);
        if (item == null)
            return error;
        int stream = args["iz"] is JsonValue iv && iv.TryGetValue<int>(out var s) ? s : -1;
        return SetItemAudio(item, stream, args["esleme"]?.GetValue<string>());
    }

    /// <summary>
    /// The on-air item's start cannot change. The default mode, "sirali", needs no time and leaves
    /// start null. The other two modes need a time parsed with the invariant culture and assumed
    /// local. A missing "saat" fails the parse. A UTC-kind result is converted to local time.
    /// </summary>
    private string? RemotePlaylistFixedStart(JsonObject args)
    {
        var item = FindPlaylistItemByRef(args, out var error);
        if (item == null)
            return error;
        if (ReferenceEquals(item, _currentPlayingItem))
            return "Yayındaki öğenin başlangıç saati değiştirilemez.";

        var mode = args["kip"]?.GetValue<string>() ?? "sirali";
        if (mode is not ("sirali" or "kesin" or "yumusak"))
            return "Başlama kipi geçersiz.";

        DateTime? start = null;
        if (mode != "sirali")
        {
            if (!DateTime.TryParse(args["saat"]?.GetValue<string>(), CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeLocal, out var time))
                return "Saat geçersiz.";
            time = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
            // One minute of grace applies. At 12:00:30 the limit is 11:59:30, so 11:59:45 is
            // accepted and 11:59:00 is rejected as past.
            if (time < DateTime.Now.AddMinutes(-1))
                return "Bu saat geçti.";
            start = time;
        }
        SetFixedStart(item, mode, start);
        return null;
    }

    /// <summary>
    /// direction is a signed step. The out-of-range message depends on its sign. The target slot
    /// may not hold the on-air item, so a single step never crosses it. If either the source or the
    /// target is the slot after the on-air item, the prepared next item is invalidated. Example:
    /// with current at 3, moving item 5 up to 4 touches slot 4.
    /// </summary>
    private string? RemotePlaylistMove(JsonObject args, int direction)
    {
        var item = FindPlaylistItemByRef(args, out var error);
        if (item == null)
            return error;
        if (ReferenceEquals(item, _currentPlayingItem))
            return "Yayındaki öğe taşınamaz.";

        int from = _playlistItems.IndexOf(item);
        int to = from + direction;
        if (to < 0 || to >= _playlistItems.Count)
            return direction >= 0 ? "Öğe zaten en altta." : "Öğe zaten en üstte.";
        if (ReferenceEquals(_playlistItems[to], _currentPlayingItem))
            return "Öğe yayındaki öğenin üstüne taşınamaz.";

        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        if (currentIndex >= 0 && (from == currentIndex + 1 || to == currentIndex + 1))
            InvalidatePreparedNext();
        _playlistItems.Move(from, to);
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>
    /// All or nothing. A node that fails to deserialize aborts the request before anything is
    /// added, null nodes are skipped, and the 2000 limit counts every node, including nulls.
    /// Runtime fields are cleared so that imported items never arrive as playing, timed or flagged
    /// with a problem.
    /// </summary>
    private async Task<string?> RemotePlaylistAddAsync(JsonObject args)
    {
        if (args["ogeler"] is not JsonArray nodes || nodes.Count == 0)
            return "Eklenecek öğe yok.";
        if (nodes.Count > 2000)
            return "Tek seferde en fazla 2000 öğe eklenebilir.";

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var items = new List<PlaylistItem>();
        foreach (var node in nodes)
        {
            PlaylistItem? item;
            try
            {
                item = node != null ? JsonSerializer.Deserialize<PlaylistItem>(node, options) : null;
            }
            catch
            {
                return "Öğe biçimi geçersiz.";
            }
            if (item == null)
                continue;
            item.IsPlaying = false;
            item.StartTime = null;
            item.MediaProblem = null;
            items.Add(item);
        }

        var ctx = CreateRemoteSanitizeContext();
        // Sanitizing runs on a pool thread through Task.Run and stops at the first rejection. The
        // list is touched only after every item has passed.
        var rejection = await Task.Run(() =>
        {
            foreach (var item in items)
            {
                var reason = SanitizeRemotePlaylistItem(item, ctx);
                if (reason != null)
                    return reason;
            }
            return (string?)null;
        });
        if (rejection != null)
        {
            AppLog.Warn("Web'den listeye ekleme reddedildi: " + rejection);
            return rejection;
        }

        foreach (var item in items)
            _playlistItems.Add(item);
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>
    /// "ogeler" maps media paths to KJ lists. Each list is sanitized before any playlist item
    /// changes, so one bad list rejects the whole request. kaldirilacak is passed to Merge, while
    /// kaldir holds identities removed after the merge and is compared ordinally. goruntu and bant
    /// are deserialized up front, so a bad format fails before any item is changed.
    /// </summary>
    private ControlResponse RemotePlaylistApplyKj(ControlRequest r, JsonObject args)
    {
        var kip = args["kip"]?.GetValue<string>() ?? "ekle";
        if (kip is not ("ekle" or "degistir" or "kaldir"))
            return ControlResponse.Hatali(r.Id, "Geçersiz kip.");

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var byMedia = new Dictionary<string, List<MediaKjItem>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (args["ogeler"] is JsonObject ogeler)
            {
                if (ogeler.Count > 20000)
                    return ControlResponse.Hatali(r.Id, "Tek seferde en fazla 20.000 medya.");
                foreach (var (path, node) in ogeler)
                {
                    var list = (node == null ? null : JsonSerializer.Deserialize<List<MediaKjItem>>(node, options))
                               ?? new List<MediaKjItem>();
                    // Keys are normalized the same way as item.FilePath below so paths match
                    // without regard to case or form; extra graphics beyond MaxKjPerMedia are
                    // dropped. A repeated key keeps the last list.
                    byMedia[MediaKjDefaults.NormalizeKey(path)] = list.Where(k => k != null).Take(MediaKjDefaults.MaxKjPerMedia).ToList();
                }
            }
        }
        catch
        {
            return ControlResponse.Hatali(r.Id, "KJ biçimi geçersiz.");
        }

        var ctx = CreateRemoteSanitizeContext();
        foreach (var list in byMedia.Values)
        {
            var reason = SanitizeRemoteMediaKjItems(list, null, ctx);
            if (reason != null)
            {
                AppLog.Warn("Web'den KJ uygulama reddedildi: " + reason);
                return ControlResponse.Hatali(r.Id, reason);
            }
        }

        var toRemove = (args["kaldirilacak"] is JsonArray removeArr
            ? removeArr.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToList()
            : null) ?? new List<string>();

        var dropIds = (args["kaldir"] is JsonArray dropArr
            ? dropArr.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)
            : null) ?? Enumerable.Empty<string>();
        var cikarilacak = new HashSet<string>(dropIds, StringComparer.Ordinal);

        MediaVideoSettings? video;
        MediaOverlaySettings? overlay;
        try
        {
            video = args["goruntu"] is JsonObject goruntu
                ? JsonSerializer.Deserialize<MediaVideoSettings>(goruntu, options)
                : null;
            overlay = args["bant"] is JsonObject bant
                ? JsonSerializer.Deserialize<MediaOverlaySettings>(bant, options)
                : null;
        }
        catch
        {
            return ControlResponse.Hatali(r.Id, "Görüntü ayarı biçimi geçersiz.");
        }

        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        int updated = 0;
        // Only items after the on-air one are touched. With nothing on air, currentIndex is -1 and
        // the loop starts at 0, covering the whole list. A null SourceType counts as "file".
        for (int i = currentIndex + 1; i < _playlistItems.Count; i++)
        {
            var item = _playlistItems[i];
            if (ReferenceEquals(item, _currentPlayingItem))
                continue;
            if (!string.Equals(item.SourceType ?? "file", "file", StringComparison.OrdinalIgnoreCase) ||
                !byMedia.TryGetValue(MediaKjDefaults.NormalizeKey(item.FilePath), out var incoming))
                continue;

            // Each incoming KJ is cloned with a new Guid, so items that match the same path never
            // share instances or ids.
            var copies = incoming.Select(k =>
            {
                var copy = MediaKjDefaults.Clone(k);
                copy.Id = Guid.NewGuid().ToString();
                return copy;
            }).ToList();
            var merged = MediaKjDefaults.Merge(item.MediaKjItems, copies, kip, toRemove);
            if (cikarilacak.Count > 0)
                merged.RemoveAll(k => cikarilacak.Contains(MediaKjDefaults.Identity(k)));
            // Layers are resolved against the layers used in _kjItems. Video settings are applied
            // before the LUT is checked against the item's previous one.
            MediaKjDefaults.ResolveLayerConflicts(merged, _kjItems.Select(x => x.Layer));
            item.MediaKjItems = merged;
            if (video != null)
            {
                var previousLut = item.VideoLut;
                video.ApplyTo(item);
                SanitizeRemoteVideoLut(item, previousLut);
            }
            overlay?.Clean().ApplyTo(item);
            updated++;
        }

        // Refresh and save run only when something changed. The as-run entry and the success
        // response with the count are still written when updated is 0, including when "ogeler" was
        // absent.
        if (updated > 0)
        {
            RefreshPlaylistAfterEdit();
            SavePlayoutSessionState();
        }
        WriteRemoteAsRun(r, "Listeye KJ uygula", null,
            $"{kip}: {updated} öğe" + (video != null ? " (görüntü ayarlarıyla)" : ""));
        return ControlResponse.Basarili(r.Id, new { guncellenen = updated });
    }

    /// <summary>
    /// If a refresh or scan is already running, this returns success without starting another. The
    /// scan runs without being awaited, and its errors are logged, not returned.
    /// </summary>
    private string? RemoteMediaRefresh()
    {
        if (_isMediaRefreshing || _mediaAutoScanRunning)
            return null;
        _ = RunRemoteMediaRefreshAsync();
        return null;
    }

    /// <summary>
    /// Uses the same guard as RemoteMediaRefresh. The reload is not awaited, and its failure is
    /// only logged.
    /// </summary>
    private string? RemoteMediaDataReload()
    {
        if (_isMediaRefreshing || _mediaAutoScanRunning)
            return null;
        _ = RunRemoteMediaDataReloadAsync();
        return null;
    }

    /// <summary>
    /// Order matters: the media list is loaded before playlist colours are refreshed from it, and
    /// the browser is rebuilt last.
    /// </summary>
    private async Task RunRemoteMediaDataReloadAsync()
    {
        try
        {
            await LoadMediaListAsync();
            RefreshPlaylistColorsFromMediaList();
            RefreshPlaylistAfterEdit();
            BuildMediaBrowser();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Web isteğiyle medya listesi yeniden okunamadı.");
        }
    }

    private async Task RunRemoteMediaRefreshAsync()
    {
        try
        {
            // The flag is set before the first await, so it is already set when RemoteMediaRefresh
            // returns and a second request is skipped. The finally block clears it even when the
            // scan throws.
            _mediaAutoScanRunning = true;
            await RefreshSavedMediaRootsAsync(true);
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Web isteğiyle medya taraması yapılamadı.");
        }
        finally
        {
            _mediaAutoScanRunning = false;
        }
    }
}
