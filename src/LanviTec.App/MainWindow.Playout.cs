/*
 * Drives the on-air counters and automatic item changes from a recurring tick, and saves where
 * playback stands. Each run of PlaybackTimerTickCoreAsync reads the current item's elapsed time
 * and derives its remaining and total time. It passes these to the counters, timed overlays,
 * subtitles and next-item preparation, then decides whether to advance. Elapsed time goes to a
 * small JSON file at most once a second on a background task. TryReadPlayoutPosition later accepts
 * that file only when it names the same item and is newer than the saved session.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanviTec.App.Core.Logging;
using LanviTec.App.Helpers;
using LanviTec.App.Models;

namespace LanviTec.App;

/// <summary>
/// Playlist oynatma döngüsü, sayaçlar ve yayın konumunun kaydı.
/// </summary>
public partial class MainWindow
{
    // ---------------- Playout döngüsü (~25 Hz) ----------------

    private async Task PlaybackTimerTickCoreAsync()
    {
        // With nothing playing, subtitles still run with zero elapsed, and the rest of the tick is
        // skipped, including both periodic saves.
        if (_currentPlayingItem == null)
        {
            // Dolgu / beklemede: kalan süre yok.
            ProcessSubtitles(0);
            return;
        }

        if (await DetectProgramMediaAccessFaultAsync())
        {
            return;
        }

        // The field is read again because the awaited check yields, and the code below uses it
        // without a null guard.
        if (_currentPlayingItem == null)
        {
            return;
        }

        MaybeSyncPositionWithEngine();
        var currentElapsed = GetCurrentElapsed();
        var itemEnd = GetPlaylistItemEndSeconds(_currentPlayingItem);
        itemEnd = ScheduleAdjustedEnd(itemEnd, currentElapsed);
        // The same re-read follows the end adjustment, before itemEnd becomes the item's duration.
        if (_currentPlayingItem == null)
        {
            return;
        }

        var itemDuration = TimeSpan.FromSeconds(itemEnd);

        // Elapsed time is clamped to the duration so no counter runs past the end; with an end of
        // 120 s and 121.3 s elapsed, elapsed shows 120 and remaining shows 0.
        if (currentElapsed > itemDuration) currentElapsed = itemDuration;

        var remaining = itemDuration - currentElapsed;
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }

        VideoElapsedTimeText.Text = ToClockText(currentElapsed);
        VideoRemainingTimeText.Text = ToClockText(remaining);
        VideoTotalTimeText.Text = ToClockText(itemDuration);

        // Toplam çalma listesi süresi — etkin öğe kalan süresi + sonrakilerin süresi.
        var playlistRemaining = CalculatePlaylistRemainingTime();
        PlaylistTotalTimeText.Text = ToClockText(playlistRemaining);

        ProcessTimedKjs(currentElapsed);

        ProcessSubtitles(currentElapsed.TotalSeconds);

        MaybePrepareNextItem(remaining);

        var totalSeconds = itemDuration.TotalSeconds;
        if (totalSeconds > 0)
        {
            // This is the percentage of the item played, capped at 100; 30 s of a 120 s item gives
            // 25.
            VideoProgressBar.Value = Math.Min(100, (currentElapsed.TotalSeconds / totalSeconds) * 100);
        }
        else
        {
            VideoProgressBar.Value = 0;
        }

        // When a next item has already been prepared for this one, the switch fires
        // PreparedSwitchLeadSeconds before the end instead of at the end.
        var autoAdvanceAt = HasPreparedNextFor(_currentPlayingItem)
            ? itemDuration - TimeSpan.FromSeconds(PreparedSwitchLeadSeconds)
            : itemDuration;
        // totalSeconds > 0 stops a zero-length item from advancing on every tick, and the two
        // flags stop a second transition from starting while one is still running.
        if (currentElapsed >= autoAdvanceAt && totalSeconds > 0 && !_isAutoAdvancing && !_transportBusy)
        {
            // Ticking stops before the awaited transition so this handler is not entered again
            // while it runs.
            _playbackTimer.Stop();
            _isAutoAdvancing = true;
            try
            {
                // When NextWaitsForFixedStart reports a waiting item, playout enters the gap for
                // that item instead of playing the next item straight away.
                if (NextWaitsForFixedStart(out var bekleyen) && bekleyen != null)
                {
                    await RunTransportAsync("Sabit saat beklemesi", () => EnterScheduleGapAsync(bekleyen!));
                }
                else
                {
                    await RunTransportAsync("Otomatik geçiş", () => PlayNextItemCoreAsync(automatic: true));
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Otomatik geçiş başarısız.");
                ShowAlarm("Otomatik geçiş başarısız: " + ex.Message, AlarmLevel.Error);

                // Yayını asla karartma: geçiş başarısızsa dolguyu başlat.
                if (_currentPlayingItem == null && !_fillerActive)
                {
                    await PlayFillerAsync("Otomatik geçiş başarısız");
                }
            }
            finally
            {
                _isAutoAdvancing = false;
            }

            // The tick that hands over returns here, so neither save runs on it.
            return;
        }

        // Each timestamp is updated before its save, so a failing save is tried again only after
        // its full interval: session state every 5 s, position every 1 s.
        if ((DateTime.Now - _lastSessionAutoSave).TotalSeconds >= 5)
        {
            _lastSessionAutoSave = DateTime.Now;
            SavePlayoutSessionState();
        }

        if ((DateTime.Now - _lastPositionSave).TotalSeconds >= 1)
        {
            _lastPositionSave = DateTime.Now;
            SavePlayoutPosition();
        }
    }

    /// <summary>
    /// Negative values show as zero. Hours come from TotalHours, so 26 h 5 min reads 26:05:00
    /// instead of wrapping.
    /// </summary>
    private string ToClockText(TimeSpan time)
    {
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }

        if (!_showMillisecondsInCounters)
        {
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
        }

        // Milliseconds are scaled to a frame index within the second and rounded down; if
        // KjVideoPreviewFps were 25, 520 ms would give frame 13.
        var frame = (int)Math.Floor(time.Milliseconds / 1000.0 * KjVideoPreviewFps);
        if (frame < 0)
        {
            frame = 0;
        }

        // The frame number is capped at 24 so rounding can never show a frame past the
        // last one in the second.
        if (frame > 24)
        {
            frame = 24;
        }

        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}:{frame:00}";
    }

    /// <summary>
    /// An empty list, or a current item that is not in the list, gives zero. With nothing playing,
    /// the result is the sum of all playable lengths. Otherwise it is the current item's remaining
    /// time plus every later item's playable length; an end of 600 s, 150 s elapsed and later items
    /// of 300 s and 120 s give 870 s.
    /// </summary>
    private TimeSpan CalculatePlaylistRemainingTime()
    {
        if (_playlistItems.Count == 0)
        {
            return TimeSpan.Zero;
        }

        if (_currentPlayingItem == null)
        {
            return TimeSpan.FromSeconds(_playlistItems.Sum(GetPlaylistItemPlayableSeconds));
        }

        var currentIndex = _playlistItems.IndexOf(_currentPlayingItem);
        if (currentIndex < 0)
        {
            return TimeSpan.Zero;
        }

        var remaining = TimeSpan.Zero;

        // Yayınlanan öğenin kendi kalan süresi (toplam değil, kalan).
        var currentElapsed = GetCurrentElapsed();
        // The current item's share uses GetPlaylistItemEndSeconds without the schedule adjustment,
        // and it is floored at zero below.
        var currentItemRemaining = TimeSpan.FromSeconds(GetPlaylistItemEndSeconds(_currentPlayingItem)) - currentElapsed;
        if (currentItemRemaining < TimeSpan.Zero)
        {
            currentItemRemaining = TimeSpan.Zero;
        }

        remaining += currentItemRemaining;

        for (var index = currentIndex + 1; index < _playlistItems.Count; index++)
        {
            remaining += TimeSpan.FromSeconds(GetPlaylistItemPlayableSeconds(_playlistItems[index]));
        }

        return remaining;
    }

    /// <summary>
    /// The file sits beside the last session file, or in the logs directory when that path has no
    /// directory part.
    /// </summary>
    private static string PlayoutPositionFile =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppPaths.LastPlayoutSessionFile) ?? AppPaths.LogsDirectory,
                               "yayin-konumu.json");

    /// <summary>
    /// Nothing is written unless session saving is allowed, the session loaded successfully and an
    /// item is playing. The item id and elapsed time are captured on the calling thread before the
    /// background write, and all errors are swallowed.
    /// </summary>
    private void SavePlayoutPosition()
    {
        try
        {
            if (!_allowSessionSave || !_sessionLoadedSuccessfully || _currentPlayingItem == null)
            {
                return;
            }

            var position = new PlayoutPosition
            {
                ItemId = _currentPlayingItem.Id,
                ElapsedSeconds = GetCurrentElapsed().TotalSeconds,
                At = DateTime.Now
            };

            // Önceki yazma hâlâ sürüyorsa bu tik atlanır.
            if (Interlocked.Exchange(ref _positionWriteRunning, 1) == 1)
            {
                return;
            }

            var json = JsonSerializer.Serialize(position);

            _ = Task.Run(() =>
            {
                try
                {
                    var target = PlayoutPositionFile;
                    // The JSON goes to a temporary file that is then moved over the target with
                    // overwrite, so the target is replaced in one move instead of being rewritten
                    // in place.
                    var temp = target + ".tmp";
                    File.WriteAllText(temp, json);
                    File.Move(temp, target, true);
                }
                catch
                {
                }
                finally
                {
                    // The flag is cleared in finally so a failed write does not block every later
                    // save.
                    Volatile.Write(ref _positionWriteRunning, 0);
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The saved seconds are returned only when the file exists, parses, names itemId and was
    /// written strictly after sessionSavedAt. Every other case, including read or parse errors,
    /// returns false with zero seconds.
    /// </summary>
    private static bool TryReadPlayoutPosition(int itemId, DateTime sessionSavedAt, out double elapsedSeconds)
    {
        elapsedSeconds = 0;

        try
        {
            if (!File.Exists(PlayoutPositionFile))
            {
                return false;
            }

            var position = JsonSerializer.Deserialize<PlayoutPosition>(File.ReadAllText(PlayoutPositionFile));
            if (position == null || position.ItemId != itemId || position.At <= sessionSavedAt)
            {
                return false;
            }

            elapsedSeconds = position.ElapsedSeconds;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
