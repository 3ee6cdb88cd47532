/*
 * Keeps pages and video streams open in advance on layers of engine channel 8, watches whichever
 * one is on air, and parses NDI source listings. YouTubeWarm maps a key to its layer: a watch URL
 * for stream and video items, or "web#" plus the item Id for WEB items. Every read or write of
 * that map takes lock(YouTubeWarm), while _ytWarmLock serialises the async open, swap and commit
 * sequences so that two callers cannot claim layers for the same key at once. AllocateWarmLayer
 * hands out pool layers, EnsureWebItemWarmAsync and EnsureYouTubeWarmAsync open sources on them,
 * and WatchOnAirSourceAsync polls the on-air layer and reopens it when it stalls. An edit copy of
 * an on-air page runs on its own layer in _webEdit until CommitWebEditAsync or DiscardWebEditAsync
 * ends it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using AvalonDock.Layout.Serialization;
using LanviTec.App.Models;
using LanviTec.App.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGridRow = System.Windows.Controls.DataGridRow;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;
using Style = System.Windows.Style;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    // NDI otomatik keşif ve listesi.
    private List<NdiSourceItem> ParseNdiListResponse(string response)
    {
        var items = new List<NdiSourceItem>();
        // An empty or whitespace reply gives an empty list rather than null.
        if (string.IsNullOrWhiteSpace(response))
        {
            return items;
        }

        foreach (var raw in response.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            // Skips status lines that start with 200, 201 or 202, and the header line containing
            // NDI LIST.
            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith("200", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("201", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("202", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("NDI LIST", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A line must start with an index number followed by a quoted full name; anything
            // after the quote becomes the IP and may be empty.
            var match = System.Text.RegularExpressions.Regex.Match(line, "^\\s*\\d+\\s+\"(?<full>[^\"]+)\"\\s*(?<ip>.*)$");
            if (!match.Success)
            {
                continue;
            }

            var fullName = match.Groups["full"].Value.Trim();
            var ip = match.Groups["ip"].Value.Trim();
            // The computer part is matched lazily up to the first parenthesis, and the name runs
            // to the final closing parenthesis, so "PC (Cam (1))" gives computer PC and name "Cam
            // (1)". A name without parentheses is skipped.
            var nameMatch = System.Text.RegularExpressions.Regex.Match(fullName, "^(?<computer>.*?)\\s*\\((?<name>.*?)\\)\\s*$");
            if (!nameMatch.Success)
            {
                continue;
            }

            string computer = nameMatch.Groups["computer"].Value.Trim();
            string name = nameMatch.Groups["name"].Value.Trim();
            if (string.IsNullOrWhiteSpace(computer) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // The duplicate check scans the list for each line, so the first occurrence of a pair
            // wins and later ones are dropped.
            if (!items.Any(x => string.Equals(x.ComputerName, computer, StringComparison.OrdinalIgnoreCase) && string.Equals(x.SourceName, name, StringComparison.OrdinalIgnoreCase)))
            {
                items.Add(new NdiSourceItem
                {
                    RawLine = line,
                    ComputerName = computer,
                    SourceName = name,
                    IpAddress = ip
                });
            }
        }

        return items;
    }

    /// <summary>Adresin şu an bir çalışan katmanı var mı (yoksa UnwarmedLayer döner).</summary>
    internal static int YouTubeLayerFor(string watchUrl)
    {
        // This lock is on the shared dictionary itself, which is the same lock every other
        // accessor in this class uses.
        lock (YouTubeWarm)
        {
            return YouTubeWarm.TryGetValue(watchUrl, out int layer) ? layer : UnwarmedLayer;
        }
    }

    /// <summary>
    /// Adrese bir katman verir: havuzda boşta olan katman varsa onu. Havuz tamamen
    /// doluyken, yayındaki adres ve sabitlenenler KORUNARAK dışta kalanın katmanı
    /// alınır — yayın kesilmez.
    /// </summary>
    private int AllocateWarmLayer(int[] pool)
    {
        // The protected key is whatever is on air: the item key for a WEB item, otherwise its
        // watch URL. For any other item it is null and nothing is protected.
        string? protectedUrl = null;
        var cur = _currentPlayingItem;
        if (cur != null)
        {
            protectedUrl = IsWebSourceItem(cur)
                ? WebWarmKey(cur)
                : LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(cur.EngineName);
        }

        lock (YouTubeWarm)
        {
            var used = YouTubeWarm.Values.ToArray();
            // FirstOrDefault yields 0 when no pool layer is free, so a pool must never contain
            // layer 0. Example: pool {10,11,12} with 10 and 11 used returns 12.
            int free = pool.FirstOrDefault(l => !used.Contains(l));
            if (free != 0)
            {
                return free;
            }

            // ToList takes a copy so entries can be removed while looping. Keys are tried in
            // dictionary order, and the first key that is neither on air nor in _pinnedWarm loses
            // its layer.
            foreach (var kv in YouTubeWarm.Where(p => pool.Contains(p.Value)).ToList())
            {
                if (!string.Equals(kv.Key, protectedUrl, StringComparison.OrdinalIgnoreCase)
                    && !_pinnedWarm.Contains(kv.Key))
                {
                    YouTubeWarm.Remove(kv.Key);
                    LanviTec.App.Core.Logging.AppLog.Warn(
                        $"Katman havuzu dolu; 8-{kv.Value} yeni kaynağa verildi.");
                    // Only the map entry is removed here; the engine layer keeps running until the
                    // caller plays the new source over it.
                    return kv.Value;
                }
            }

            // Hepsi korunuyorsa havuzun son katmanı paylaşılır.
            return pool[pool.Length - 1];
        }
    }

    /// <summary>WEB öğesinin tarayıcı anahtarı: SAYFA ADRESİ DEĞİL, ÖĞENİN KENDİSİ.</summary>
    internal static string WebWarmKey(PlaylistItem item) => "web#" + item.Id;

    /// <summary>WEB öğesinin adresi.</summary>
    private static string WebItemUrl(PlaylistItem item) => (item.EngineName ?? item.SourceName ?? "").Trim();

    /// <summary>WEB öğesi şu an tutuluyor mu (yoksa UnwarmedLayer).</summary>
    internal static int WebLayerFor(PlaylistItem item)
    {
        lock (YouTubeWarm)
        {
            return YouTubeWarm.TryGetValue(WebWarmKey(item), out int layer) ? layer : UnwarmedLayer;
        }
    }

    /// <summary>
    /// WEB öğesinin kendi tarayıcısını havuzdaki katmanında açar/ısıtır. Aynı
    /// öğenin sayfası hâlâ yüklüyse (aynı adresle) yeniden açılmaz — beklemede
    /// durdurulduysa yeniden oynatılır. forAir: sayfa yeni açıldıysa video
    /// oynayana kadar beklenir.
    /// </summary>
    private async Task<bool> EnsureWebItemWarmAsync(PlaylistItem item, bool forAir)
    {
        var url = WebItemUrl(item);
        // Returns false without touching any layer when there is no address or the engine is
        // disconnected.
        if (url.Length == 0 || !_engine.IsConnected)
        {
            return false;
        }

        var key = WebWarmKey(item);
        bool opened = false;
        // Held across the lookup, the allocation and the PLAY, so a concurrent call for the same
        // item cannot allocate a second layer.
        await _ytWarmLock.WaitAsync();
        try
        {
            bool known;
            int layer;
            lock (YouTubeWarm)
            {
                known = YouTubeWarm.TryGetValue(key, out layer);
            }

            // Compares case-sensitively with the address last opened for this key. If the item's
            // address has changed, the page is reloaded on the same layer.
            bool sameUrl = known && _webWarmUrl.TryGetValue(key, out var warmedUrl)
                           && string.Equals(warmedUrl, url, StringComparison.Ordinal);
            // A non-null layer time means the engine still reports the layer as alive. Otherwise
            // the page is reopened even though the key is known.
            if (known && sameUrl && await LayerTimeAsync(8, layer) != null)
            {
                // Aynı sayfa: sadece beklemede kilitlenmişse uyandır.
                if (_webIdlePaused.Remove(key))
                {
                    await ResumeWebItemVideoAsync($"8-{layer}");
                }
                return true;
            }

            // A known key whose page is dead or outdated keeps its layer; only an unknown key
            // takes a new one from the pool.
            if (!known)
            {
                layer = AllocateWarmLayer(WebItemLayers);
            }

            var reply = await _engine.SendAsync($"PLAY 8-{layer} [HTML] {LanviTec.App.Core.Engine.Amcp.Quote(url)}");
            if (!IsEngineSuccess(reply))
            {
                ShowAlarm("WEB öğesinin sayfası açılamadı: " + reply.Trim(), AlarmLevel.Warning);
                return false;
            }

            // The map, the URL record and the pause flag are updated only after the engine accepts
            // PLAY, so a failed open leaves no stale entry.
            lock (YouTubeWarm) { YouTubeWarm[key] = layer; }
            _webWarmUrl[key] = url;
            _webIdlePaused.Remove(key);
            await _engine.SendAsync($"MIXER 8-{layer} OPACITY 1");
            opened = true;
            LanviTec.App.Core.Logging.AppLog.Info(
                $"WEB öğesi kendi tarayıcısında açıldı (8-{layer}): {WebLabel(url)}");
        }
        finally
        {
            _ytWarmLock.Release();
        }

        // The wait for video happens after the lock is released, so other warm-ups are not blocked
        // for up to 12 s. It only happens when a page was freshly opened.
        if (opened && forAir)
        {
            await WaitWebVideoReadyAsync(item);
        }
        // Also returns true when an already-loaded page was reused or woken up.
        return true;
    }

    /// <summary>Beklemede durdurulan WEB tarayıcısının videosunu yeniden oynatır.</summary>
    private async Task ResumeWebItemVideoAsync(string target)
    {
        // Every engine error is swallowed; resuming is best effort.
        try
        {
            await _engine.SendAsync("MIXER " + target + " OPACITY 1");
            await _engine.SendAsync("CALL " + target + " VIDEO PLAY");
            // The script clicks any visible, enabled live badge. For live videos (infinite
            // duration) more than 8 s behind the seekable end, it jumps to 3 s before that end.
            // Example: end 100 and current 90 gives a gap of 10, which is over 8, so it seeks to
            // 97.
            await _engine.SendAsync("CALL " + target + " " + LanviTec.App.Core.Engine.Amcp.Quote(
                "document.querySelectorAll('.ytp-live-badge').forEach(function(b){try{if(!b.disabled&&b.offsetParent)b.click();}catch(e){}});" +
                "document.querySelectorAll('video').forEach(function(v){try{if(v.duration===Infinity&&v.seekable&&v.seekable.length){var e=v.seekable.end(v.seekable.length-1);if(e-v.currentTime>8)v.currentTime=e-3;}}catch(x){}});"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// WEB panelindeki tarayıcıyı SWAP ile öğenin kendi katmanına taşır; ardından
    /// panel katmanında sayfa yeniden açılır.
    /// </summary>
    private async Task AdoptPanelBrowserAsync(PlaylistItem item)
    {
        // Needs a page already loaded in the WEB panel (_webLoadedUrl); otherwise there is nothing
        // to move.
        if (!_engine.IsConnected || _webLoadedUrl == null)
        {
            return;
        }

        var key = WebWarmKey(item);
        var url = WebItemUrl(item);
        await _ytWarmLock.WaitAsync();
        try
        {
            bool known;
            int layer;
            lock (YouTubeWarm)
            {
                known = YouTubeWarm.TryGetValue(key, out layer);
            }

            if (!known)
            {
                layer = AllocateWarmLayer(WebItemLayers);
            }

            // SWAP exchanges the two layers, so the panel's browser, with its current state,
            // becomes the item's layer and the former item layer ends up on the panel layer.
            var reply = await _engine.SendAsync($"SWAP 7-{WebInputLayer} 8-{layer}");
            if (!IsEngineSuccess(reply))
            {
                LanviTec.App.Core.Logging.AppLog.Warn("WEB paneli tarayıcısı öğeye taşınamadı: " + reply.Trim());
                return;
            }

            // Records are written only after a successful swap, just as in EnsureWebItemWarmAsync.
            lock (YouTubeWarm) { YouTubeWarm[key] = layer; }
            _webWarmUrl[key] = url;
            _webIdlePaused.Remove(key);
            await _engine.SendAsync($"MIXER 8-{layer} OPACITY 1");
            LanviTec.App.Core.Logging.AppLog.Info(
                $"WEB paneli tarayıcısı ayarlarıyla öğeye taşındı (8-{layer}): {WebLabel(url)}");
        }
        finally
        {
            _ytWarmLock.Release();
        }

        // Panel katmanında sayfa yeniden açılır.
        try
        {
            // Runs outside the lock and ignores errors. It falls back to the panel's loaded
            // address when the item has no address of its own.
            await _engine.SendAsync($"PLAY 7-{WebInputLayer} [HTML] {LanviTec.App.Core.Engine.Amcp.Quote(url.Length > 0 ? url : _webLoadedUrl!)}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Yayındaki/önizlemedeki WEB öğesinin sayfasını düzenleme katmanlarından
    /// (46-48) boş olanında ikinci kez açar — ayarlar düzenlenirken canlı sayfa
    /// olduğu gibi çalışmaya devam eder.
    /// </summary>
    private async Task<int?> OpenWebEditCopyAsync(PlaylistItem item)
    {
        // Only one edit copy exists at a time; an open one is discarded first, which restores its
        // item's address.
        await DiscardWebEditAsync();

        // If the item is not warmed, this target uses UnwarmedLayer.
        var key = $"8-{WebLayerFor(item)}";
        // Çalışan sayfanın GERÇEK adresi.
        var liveInfo = await GetWebPageInfoAsync(key);
        var liveUrl = liveInfo.Item1;
        // Prefers the address the running page actually reports, which can differ from the stored
        // one after navigation. It falls back to the item address when the report is missing or
        // does not start with http.
        var url = liveUrl != null && liveUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? liveUrl
            : WebItemUrl(item);
        if (url.Length == 0)
        {
            return null;
        }

        int layer;
        lock (YouTubeWarm)
        {
            var used = new HashSet<int>(YouTubeWarm.Values);
            // Picks the first edit layer not present in the map; 0 means all are taken and no copy
            // is opened. The edit layer itself is not added to the map and is tracked only through
            // _webEdit.
            layer = WebEditLayers.FirstOrDefault(l => !used.Contains(l));
        }

        if (layer == 0)
        {
            return null;
        }

        var reply = await _engine.SendAsync(
            $"PLAY 8-{layer} [HTML] {LanviTec.App.Core.Engine.Amcp.Quote(url)}");
        if (!IsEngineSuccess(reply))
        {
            LanviTec.App.Core.Logging.AppLog.Warn("Düzenleme kopyası açılamadı: " + reply.Trim());
            return null;
        }

        await _engine.SendAsync($"MIXER 8-{layer} OPACITY 1");
        // OriginalUrl keeps the address from before editing so that a discard can restore it.
        _webEdit = new WebEditCopy { Item = item, Layer = layer, OriginalUrl = WebItemUrl(item) };
        LanviTec.App.Core.Logging.AppLog.Info(
            $"Yayındaki WEB öğesi için düzenleme kopyası açıldı (8-{layer}): {WebLabel(url)}");
        return layer;
    }

    private bool IsWebEditCopyOf(PlaylistItem? item) => item != null && _webEdit != null && ReferenceEquals(_webEdit.Item, item);

    /// <summary>
    /// Düzenleme kopyasını öğe adresi yapar: kopyanın GERÇEK adresi öğeye yazılır,
    /// kopyanın katmanı öğenin katmanı olur. playOnProgram ya da öğe yayındaysa
    /// öğe yayına alınır; eski katman durdurulur.
    /// </summary>
    private async Task CommitWebEditAsync(bool playOnProgram)
    {
        var ed = _webEdit;
        if (ed == null)
        {
            return;
        }
        // Cleared before any await, so a second commit or discard running meanwhile finds nothing
        // to act on.
        _webEdit = null;

        var item = ed.Item;
        var key = WebWarmKey(item);
        // Reads the edit copy's real address, which the editor may have navigated away from the
        // stored one.
        var info = await GetWebPageInfoAsync($"8-{ed.Layer}");
        var url = info.Item1 != null && info.Item1.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? info.Item1
            : WebItemUrl(item);

        int old = -1;
        await _ytWarmLock.WaitAsync();
        try
        {
            lock (YouTubeWarm)
            {
                if (YouTubeWarm.TryGetValue(key, out int prev))
                {
                    old = prev;
                }
                // The edit layer becomes the item's layer, and the previous layer is kept in old
                // so it can be stopped later.
                YouTubeWarm[key] = ed.Layer;
            }
            _webWarmUrl[key] = url;
            _webIdlePaused.Remove(key);
        }
        finally
        {
            _ytWarmLock.Release();
        }

        // The item's address is overwritten with the committed page, so later reopens load this
        // page.
        item.EngineName = url;
        item.SourceName = url;
        try
        {
            // Goes to program when asked, or when this item is already on air, so the program
            // switches to the edited layer.
            if (playOnProgram || ReferenceEquals(item, _currentPlayingItem))
            {
                var play = await PlayOnProgramAsync(item);
                if (!IsEngineSuccess(play))
                {
                    ShowAlarm("Düzenlenen sayfa yayına alınamadı: " + play.Trim(), AlarmLevel.Warning);
                }
            }

            // The old layer is stopped only after the program has switched, so the output is not
            // cut first. Nothing is stopped when there was no earlier layer or it is the same one.
            if (old > 0 && old != ed.Layer)
            {
                await _engine.SendAsync($"STOP 8-{old}");
            }
        }
        catch (Exception ex)
        {
            LanviTec.App.Core.Logging.AppLog.Warn(ex, "Düzenleme kopyası yayına alınamadı.");
        }

        LanviTec.App.Core.Logging.AppLog.Info(
            $"WEB öğesinin düzenlenen sayfası kaydedildi (8-{ed.Layer}): {WebLabel(url)}");
        // Refreshes the grid to show the new address and saves the session with it.
        PlaylistDataGrid.Items.Refresh();
        SavePlayoutSessionState();
    }

    /// <summary>Düzenleme kopyasını kaydetmeden kapatır; öğe adresi değişmez.</summary>
    private async Task DiscardWebEditAsync()
    {
        var ed = _webEdit;
        if (ed == null)
        {
            return;
        }
        _webEdit = null;
        // Puts back the address captured when the copy was opened, whatever the item's fields were
        // changed to in between.
        ed.Item.EngineName = ed.OriginalUrl;
        ed.Item.SourceName = ed.OriginalUrl;
        try
        {
            // When the engine is disconnected, only the bookkeeping is cleared and no STOP is
            // sent.
            if (_engine.IsConnected)
            {
                await _engine.SendAsync($"STOP 8-{ed.Layer}");
            }
        }
        catch
        {
        }
    }

    /// <summary>Tarayıcının video durumu (playing / paused / waiting / none; okunamazsa "?").</summary>
    private async Task<string> GetWebVideoStateAsync(string target)
    {
        try
        {
            // Expects a reply whose first line starts with 201 and whose second line holds the
            // state. Any other shape, or an exception, gives "?".
            var reply = await _engine.SendAsync("CALL " + target + " VIDEO");
            var lines = reply.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length >= 2 && lines[0].StartsWith("201", StringComparison.Ordinal))
            {
                return lines[1].Trim();
            }
        }
        catch
        {
        }

        return "?";
    }

    /// <summary>
    /// Videonun gerçekten oynamaya başlaması en çok 12 sn beklenir. 'none' =
    /// sayfada video yok; 3 sn sonra beklenmez, gecikme yaratmaz.
    /// </summary>
    private async Task WaitWebVideoReadyAsync(PlaylistItem item)
    {
        // Polls every 400 ms for up to 12 s and returns quietly on timeout. A "none" state is
        // accepted only after 3 s, so a page that has not yet created its video is still waited
        // for.
        var target = $"8-{WebLayerFor(item)}";
        var started = Stopwatch.StartNew();
        while (started.Elapsed < TimeSpan.FromSeconds(12))
        {
            await Task.Delay(400);
            var state = await GetWebVideoStateAsync(target);
            if (state == "playing")
            {
                return;
            }
            if (state == "none" && started.Elapsed > TimeSpan.FromSeconds(3))
            {
                return;  // oynatılacak video yok; öğe gecikmesin
            }
        }
    }

    /// <summary>
    /// Yayındaki canlı/WEB kaynağın katmanı izlenir; kaynak düşerse uyarı verilir
    /// ve en çok 10 sn'de bir yeniden açılır.
    /// </summary>
    private async Task WatchOnAirSourceAsync(PlaylistItem? current)
    {
        // Resetting _watchLayer makes the next watched source start its progress tracking from
        // scratch.
        if (current == null || _isPaused || !_engine.IsConnected)
        {
            _watchLayer = -1;
            return;
        }

        bool web = IsWebSourceItem(current);
        var watch = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(current.EngineName);
        if (!web && watch == null)
        {
            _watchLayer = -1;
            return;
        }

        // Uses the same keys as the warm-up methods: the item key for WEB items, the watch URL for
        // streams.
        var key = web ? WebWarmKey(current) : watch!;
        bool known;
        int layer;
        lock (YouTubeWarm)
        {
            known = YouTubeWarm.TryGetValue(key, out layer);
        }

        // An unknown key, or a layer the engine no longer reports, counts as dead at once.
        double? time = known ? await LayerTimeAsync(8, layer) : null;
        bool dead;
        if (time == null)
        {
            dead = true;
        }
        else if (web)
        {
            // A WEB page counts as alive as long as its layer reports; stalled video inside it is
            // handled separately by WatchOnAirWebVideoAsync.
            dead = false;
            await WatchOnAirWebVideoAsync(current, $"8-{layer}");
        }
        else
        {
            // Progress is counted when the layer changes or its time moves by more than 0.05 s. A
            // frozen time leaves _watchLastProgress where it was.
            if (layer != _watchLayer || Math.Abs(time.Value - _watchLastTime) > 0.05)
            {
                _watchLayer = layer;
                _watchLastTime = time.Value;
                _watchLastProgress = DateTime.UtcNow;
            }

            // A source opened less than 20 s ago is never judged dead.
            bool freshlyOpened = _ytWarmStartedAt.TryGetValue(key, out var openedAt) && DateTime.UtcNow - openedAt < TimeSpan.FromSeconds(20);
            // A recorded video within its last 3 s before the item's end is not judged dead, since
            // its time stops moving there.
            bool vodEnding = LanviTec.App.Core.Media.YouTubeLive.IsVodItem(current.EngineName)
                             && GetCurrentElapsed().TotalSeconds > GetPlaylistItemEndSeconds(current) - 3;
            // Example: time frozen since 12 s ago, opened 60 s ago, not near its end, so the
            // source is dead.
            dead = !freshlyOpened && !vodEnding && DateTime.UtcNow - _watchLastProgress > TimeSpan.FromSeconds(10);
        }

        if (!dead)
        {
            // The recovery alarm is shown only once, when the source returns after a drop alarm.
            if (_watchAlarmShown)
            {
                _watchAlarmShown = false;
                ShowAlarm("Yayındaki canlı kaynak geri geldi.", AlarmLevel.Info);
            }
            return;
        }

        // Reopen attempts are limited to one every 10 s; the retry time is set before trying, so a
        // failed attempt also waits.
        if (DateTime.UtcNow < _watchNextRetry)
        {
            return;
        }
        _watchNextRetry = DateTime.UtcNow.AddSeconds(10);

        if (!_watchAlarmShown)
        {
            _watchAlarmShown = true;
            ShowAlarm("Yayındaki canlı kaynak düştü (" + current.DisplayTitle + "); yeniden bağlanılıyor…", AlarmLevel.Warning);
        }

        LanviTec.App.Core.Logging.AppLog.Warn("Yayındaki kaynak yanıt vermiyor, yeniden açılıyor: " + current.DisplayTitle);
        try
        {
            if (web)
            {
                // Forgetting the key makes EnsureWebItemWarmAsync take a layer from the pool and
                // reload the page instead of reusing the dead one.
                lock (YouTubeWarm)
                {
                    YouTubeWarm.Remove(key);
                }
                _webWarmUrl.Remove(key);
                await EnsureWebItemWarmAsync(current, false);
            }
            else if (LanviTec.App.Core.Media.YouTubeLive.IsVodItem(current.EngineName))
            {
                await EnsureYouTubeWarmAsync(watch!, waitForFrames: false, reopen: true, vod: true);
                // A recorded video is reloaded and then started at the current elapsed time of the
                // item.
                await StartVodOnAirAsync(watch!, GetCurrentElapsed().TotalSeconds);
            }
            else
            {
                await EnsureYouTubeWarmAsync(watch!, waitForFrames: false, reopen: true, vod: false);
            }

            int newLayer;
            lock (YouTubeWarm)
            {
                newLayer = YouTubeWarm.TryGetValue(key, out int reopenedLayer) ? reopenedLayer : UnwarmedLayer;
            }

            // The program command is sent again only when the source landed on a different layer,
            // or was not warmed before.
            if (newLayer != layer || !known)
            {
                await _engine.SendAsync(BuildProgramPlayCommand(current));
            }

            // Resets progress tracking so the reopened source gets a fresh 10 s window.
            _watchLastProgress = DateTime.UtcNow;
            _watchLastTime = -1;
            _watchLayer = -1;
        }
        catch (Exception ex)
        {
            LanviTec.App.Core.Logging.AppLog.Warn(ex, "Yayındaki kaynak yeniden açılamadı.");
        }
    }

    /// <summary>
    /// Yayındaki WEB sayfasının videosu izlenir: 5 sn'den uzun duraklarsa yeniden
    /// oynatılır, 12 sn'den uzun yüklenirse sayfa yenilenir (en çok 20 sn'de bir).
    /// </summary>
    private async Task WatchOnAirWebVideoAsync(PlaylistItem current, string target)
    {
        var key = WebWarmKey(current);
        // When the on-air item changes, both timers are reset so the old item's state does not
        // carry over.
        if (key != _webWatchKey)
        {
            _webWatchKey = key;
            _webWaitingSince = _webPausedSince = DateTime.MaxValue;
        }

        var state = await GetWebVideoStateAsync(target);
        var now = DateTime.UtcNow;
        // Each timer keeps the moment its state was first seen and is cleared as soon as the state
        // changes.
        _webWaitingSince = state.StartsWith("waiting", StringComparison.Ordinal)
            ? (_webWaitingSince == DateTime.MaxValue ? now : _webWaitingSince)
            : DateTime.MaxValue;
        _webPausedSince = state.StartsWith("paused", StringComparison.Ordinal)
            ? (_webPausedSince == DateTime.MaxValue ? now : _webPausedSince)
            : DateTime.MaxValue;

        // The timers above are always updated, but no recovery action is taken within 20 s of the
        // last one.
        if (now - _webLastFix < TimeSpan.FromSeconds(20))
        {
            return;
        }

        // A pause longer than 5 s takes priority over waiting. The script clicks confirm-dialog
        // and pause-overlay buttons and then calls play on every video.
        if (_webPausedSince != DateTime.MaxValue && now - _webPausedSince > TimeSpan.FromSeconds(5))
        {
            _webLastFix = now;
            LanviTec.App.Core.Logging.AppLog.Warn("Yayındaki sayfanın videosu durdu, yeniden oynatılıyor: " + current.DisplayTitle);
            try
            {
                await _engine.SendAsync("CALL " + target + " " + LanviTec.App.Core.Engine.Amcp.Quote(
                    "document.querySelectorAll('yt-confirm-dialog-renderer #confirm-button, .ytp-pause-overlay button').forEach(function(b){try{b.click();}catch(e){}});" +
                    "document.querySelectorAll('video').forEach(function(v){try{v.play();}catch(e){}});"));
            }
            catch
            {
            }
        }
        else if (_webWaitingSince != DateTime.MaxValue && now - _webWaitingSince > TimeSpan.FromSeconds(12))
        {
            _webLastFix = now;
            ShowAlarm("Yayındaki sayfa 12 sn'dir yükleniyor (" + current.DisplayTitle + "); yenileniyor.", AlarmLevel.Warning);
            try
            {
                await _engine.SendAsync("CALL " + target + " RELOAD");
            }
            catch
            {
            }
            // Resets the waiting timer so the reloaded page gets a full 12 s again.
            _webWaitingSince = DateTime.MaxValue;
        }
    }

    /// <summary>Sayfada video aranır (en çok 20 sn); bulunursa seçilen adres döner.</summary>
    private async Task<string?> DetectPageMediaAsync(string target, bool reloadPage)
    {
        try
        {
            // Asks the page to probe for media, then checks once a second for up to 20 s.
            await _engine.SendAsync("CALL " + target + " PROBE");
            for (int i = 0; i < 20; i++)
            {
                await Task.Delay(1000);
                if ((await GetWebPageMediaAsync(target)).Count > 0)
                {
                    // Waits a further 2 s and reads the media list again, so the choice is made
                    // from a fuller list.
                    await Task.Delay(2000);
                    return await LanviTec.App.Core.Media.YouTubeLive.PickPageMediaAsync(await GetWebPageMediaAsync(target));
                }
            }
        }
        catch (Exception ex)
        {
            LanviTec.App.Core.Logging.AppLog.Warn(ex, "Sayfadaki video aranamadı.");
        }

        return null;
    }

    /// <summary>
    /// Sayfadan alınmış video adresinin süresi dolduysa sayfa geçici katmanda
    /// açılır ve video adresi yeniden alınır.
    /// </summary>
    private async Task RefreshPageStreamIfExpiredAsync(PlaylistItem? item)
    {
        // YouTube items are skipped; only addresses taken from other pages are refreshed here.
        if (item == null || LanviTec.App.Core.Media.YouTubeLive.IsYouTubeItem(item.EngineName))
        {
            return;
        }

        var stream = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(item.EngineName);
        var page = LanviTec.App.Core.Media.YouTubeLive.PageOf(item.SourceFormat);
        // Works only when both a stream address and its source page are known and the stream no
        // longer answers.
        if (stream == null || page == null || await LanviTec.App.Core.Media.YouTubeLive.IsUrlAliveAsync(stream))
        {
            return;
        }

        LanviTec.App.Core.Logging.AppLog.Warn("Video adresinin süresi dolmuş, sayfadan yenileniyor: " + WebLabel(page));
        // A separate temporary layer is used so the on-air layers are left untouched.
        var target = $"8-{RedetectLayer}";
        string? fresh = null;
        try
        {
            await _engine.SendAsync("PLAY " + target + " [HTML] " + LanviTec.App.Core.Engine.Amcp.Quote(page));
            await Task.Delay(3000);
            fresh = await DetectPageMediaAsync(target, true);
        }
        finally
        {
            // The temporary layer is always stopped, even when detection throws.
            try
            {
                await _engine.SendAsync("STOP " + target);
            }
            catch
            {
            }
        }

        if (fresh == null)
        {
            ShowAlarm("Video adresinin süresi dolmuş ve sayfadan yenilenemedi (" + WebLabel(page) + "). Öğeyi WEB panelinden yeniden alın.", AlarmLevel.Warning);
            return;
        }

        // Keeps the vod: or stream: prefix so the item keeps its kind.
        var prefix = LanviTec.App.Core.Media.YouTubeLive.IsVodItem(item.EngineName) ? "vod:" : "stream:";
        item.EngineName = prefix + fresh;
        item.SourceName = prefix + fresh;
        PlaylistDataGrid.Items.Refresh();
        SavePlayoutSessionState();
        LanviTec.App.Core.Logging.AppLog.Info("Video adresi yenilendi: " + WebLabel(page));
    }

    private static bool IsRoutedLiveItem(PlaylistItem? item)
        => IsWebSourceItem(item) || LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(item?.EngineName) != null;

    private void StartLiveWarmup()
    {
        _liveWarmTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Unsubscribing before subscribing keeps a single handler when this method is called more
        // than once.
        _liveWarmTimer.Tick -= LiveWarmTimer_Tick;
        _liveWarmTimer.Tick += LiveWarmTimer_Tick;
        _liveWarmTimer.Start();
    }

    private void ForgetYouTubeWarm()
    {
        // Clears only the bookkeeping; no engine layer is stopped, and the edit copy's item
        // address is not restored.
        lock (YouTubeWarm)
        {
            YouTubeWarm.Clear();
        }
        _ytWarmStartedAt.Clear();
        _webWarmUrl.Clear();
        _webIdlePaused.Clear();
        _webEdit = null;  // düzenleme kopyası da unutulur
    }

    private async Task<bool> EnsureYouTubeWarmAsync(string watchUrl, bool waitForFrames = true, bool reopen = false, bool vod = false)
    {
        if (!_engine.IsConnected)
        {
            return false;
        }
        // The semaphore is taken before the try, so it is released only after it has actually been
        // acquired.
        await _ytWarmLock.WaitAsync();
        int layer;
        try
        {
            bool known;
            bool recentlyOpened;
            lock (YouTubeWarm)
            {
                known = YouTubeWarm.TryGetValue(watchUrl, out layer);
            }

            // A stream opened less than 15 s ago counts as running, so it is not reopened while
            // still starting.
            recentlyOpened = known && _ytWarmStartedAt.TryGetValue(watchUrl, out var openedAt) && DateTime.UtcNow - openedAt < TimeSpan.FromSeconds(15);
            // A recorded video is loaded but not playing, so a reported layer time is enough. A
            // live stream must be past 0.2 s of time. reopen always forces a new open.
            bool alreadyRunning = known && !reopen
                && (recentlyOpened
                    || (vod ? await LayerTimeAsync(8, layer) != null
                            : await IsLayerRunningAsync(8, layer)));
            if (!alreadyRunning && !await OpenYouTubeWarmLayerAsync(watchUrl, known, layer, reopen, vod))
            {
                return false;
            }

            lock (YouTubeWarm)
            {
                // Reads the layer again because OpenYouTubeWarmLayerAsync allocates into its own
                // parameter copy and reports it only through the map.
                layer = YouTubeWarm.TryGetValue(watchUrl, out int current) ? current : layer;
            }
        }
        finally
        {
            _ytWarmLock.Release();
        }

        // Recorded videos and callers that do not wait for frames return right after opening.
        if (!waitForFrames || vod)
        {
            return true;
        }

        // İlk kareler gelene kadar (en çok 12 sn) beklenir.
        for (int i = 0; i < 24 && !(await IsLayerRunningAsync(8, layer)); i++)
        {
            // At most 24 rounds of 500 ms, i.e. 12 s, after which true is returned even if no
            // frames arrived.
            await Task.Delay(500);
        }
        return true;
    }

    private async Task<bool> OpenYouTubeWarmLayerAsync(string watchUrl, bool known, int layer, bool reopen, bool vod)
    {
        if (!known)
        {
            // This changes only the local copy of layer; the caller reads the result back from the
            // map.
            layer = AllocateWarmLayer(YouTubeWarmLayers);
        }

        // Resolves the watch URL to a playable stream address. On failure the returned error is
        // shown and no layer is recorded.
        var (streamUrl, _, error) = await LanviTec.App.Core.Media.YouTubeLive.PrepareAsync(watchUrl, reopen);
        if (streamUrl == null)
        {
            ShowAlarm("Video açılamadı: " + error, AlarmLevel.Error);
            return false;
        }

        // Canlı yayın PLAY ile açılır; kayıtlı video LOAD ile yüklenip bekletilir.
        string load = vod ? "LOAD" : "PLAY";
        // Backslashes in the stream address are turned into forward slashes before quoting.
        var reply = await _engine.SendAsync($"{load} 8-{layer} {LanviTec.App.Core.Engine.Amcp.Quote(streamUrl.Replace("\\", "/"))}");
        if (!IsEngineSuccess(reply))
        {
            ShowAlarm("Video motorda açılamadı: " + reply.Trim(), AlarmLevel.Error);
            return false;
        }
        lock (YouTubeWarm)
        {
            // Recorded only after the engine accepts the command, together with the start time
            // used by the grace periods.
            YouTubeWarm[watchUrl] = layer;
        }
        _ytWarmStartedAt[watchUrl] = DateTime.UtcNow;
        LanviTec.App.Core.Logging.AppLog.Info($"{(vod ? "Kayıtlı video önceden yüklendi" : "Canlı yayın önceden açıldı")} (8-{layer}).");
        return true;
    }

    /// <summary>
    /// A layer with no reported time counts as 0, so it is not running; it must be past 0.2 s.
    /// </summary>
    private async Task<bool> IsLayerRunningAsync(int channel, int layer) => (await LayerTimeAsync(channel, layer) ?? 0) > 0.2;
}
