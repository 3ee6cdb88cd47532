/*
 * Handles the KJ, playlist-edit and output commands that arrive from the web server over the
 * control channel, answering each with a ControlResponse or an error string.
 * DispatchKjRequestAsync reads its arguments from a JsonObject, changes KjItem state and sends
 * engine work on layer 1 (program) or 4 (preview), then calls AfterKjRemoteChangeAsync and writes
 * an as-run entry. Playlist items are addressed by refs, which are RuntimeHelpers.GetHashCode
 * values of PlaylistItem objects, so a ref matches only while that very object is still in
 * _playlistItems. Playlist edits invalidate the prepared next item when they can touch the slot
 * after the playing item, then refresh the list and save session state.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Remote;
using LanviTec.App.Models;

namespace LanviTec.App;

// Web sunucusundan kontrol kanalıyla gelen KJ, liste düzenleme ve çıkış komutları.
public partial class MainWindow
{
    /// <summary>"kj.*" komutları: web KJ Studio şablonlarını yayına alır, günceller, kaldırır, önizler.</summary>
    private async Task<ControlResponse> DispatchKjRequestAsync(ControlRequest r, JsonObject args)
    {
        // "kj.liste" and "kj.renk" are answered before the engine connection check, so the web
        // list and colour requests still work while the engine is down.
        if (r.Komut == "kj.liste")
        {
            // sablonId is filled only for template cards and is null for every other card type.
            return ControlResponse.Basarili(r.Id, new
            {
                kartlar = _kjItems.Select(x => new
                {
                    id = x.Id,
                    sablonId = x.Type == "sablon" ? x.Source : null,
                    ad = x.SafeName,
                    tur = x.Type,
                    katman = x.Layer,
                    cikista = x.IsOnAir,
                    renk = RemoteKjColorInfo(x)
                }).ToList()
            });
        }
        if (r.Komut == "kj.renk")
            return await RemoteKjColorAsync(r, args);
        // Every command below this check needs the engine, so a missing connection fails at once
        // without changing any card.
        if (!_engine.IsConnected)
            return ControlResponse.Hatali(r.Id, "Yayın motoru bağlı değil.");

        // Lookups and ApplyRemoteTemplateArgs signal refusal with InvalidOperationException, which
        // becomes an error reply carrying its message. Other exception types are not caught here.
        try
        {
            if (r.Komut == "kj.hepsini_kaldir")
            {
                // The ToList snapshot is needed because IsOnAir is cleared inside the loop. A lazy
                // query would count 0 afterwards, so with 3 cards on air the reply would report 0
                // instead of 3.
                var onAir = _kjItems.Where(x => x.IsOnAir).ToList();
                foreach (var kart in onAir)
                {
                    // The stop path depends on the card type: templates use StopTemplateKjAsync
                    // and news tickers their own stop, both on channel 1. Any other type gets a
                    // plain STOP on channel 1 at the card's layer.
                    if (kart.Type == "sablon") await StopTemplateKjAsync(kart, 1, false);
                    else if (kart.Type == "news_ticker") await StopNewsTickerLayerAsync(kart, 1);
                    else await _engine.SendAsync($"STOP 1-{kart.Layer}");
                    kart.IsOnAir = false;
                    LogAsRun("GRAFİK KALDIRILDI", kart.Name, KjTypeDisplayName(kart.Type), null, kart.Source);
                }
                await AfterKjRemoteChangeAsync();
                WriteRemoteAsRun(r, "Bütün KJ'leri kaldır", null, onAir.Count + " KJ");
                return ControlResponse.Basarili(r.Id, new { adet = onAir.Count });
            }

            // A missing sablonId becomes an empty string, which is passed as-is to the lookup
            // methods.
            var id = args["sablonId"]?.GetValue<string>() ?? "";
            KjItem item;
            string islem;
            switch (r.Komut)
            {
                case "kj.al":
                    // "kj.al" creates the card when none exists for this id, using "ad" as its
                    // name.
                    item = GetOrCreateTemplateKj(id, args["ad"]?.GetValue<string>());
                    ApplyRemoteTemplateArgs(item, args);
                    // "yerinde": yayındaki şablonun verisi giriş animasyonu tekrarlanmadan değişir.
                    if (item.IsOnAir && args["yerinde"]?.GetValue<bool>() == true)
                        await UpdateTemplateKjAsync(item, 1);
                    else
                    {
                        // Without "yerinde", a card that is already on air is stopped first, so
                        // the full play with saved settings starts from its intro.
                        if (item.IsOnAir) await StopTemplateKjAsync(item, 1, true);
                        await SendKjItemToProgramWithSavedSettingsAsync(item);
                    }
                    item.IsOnAir = true;
                    LogAsRun("GRAFİK YAYINDA", item.Name, KjTypeDisplayName(item.Type), null, item.Source);
                    islem = "KJ yayına al";
                    break;
                case "kj.guncelle":
                    // Unlike "kj.al", an update never creates a card. It updates layer 1 only when
                    // the card is on air, and layer 4 only when the card's layer is an active
                    // preview layer.
                    item = FindTemplateKj(id) ?? throw new InvalidOperationException("Bu KJ Playout'ta yok; önce yayına alın.");
                    ApplyRemoteTemplateArgs(item, args);
                    if (item.IsOnAir) await UpdateTemplateKjAsync(item, 1);
                    if (_activeKjPreviewLayers.Contains(item.Layer)) await UpdateTemplateKjAsync(item, 4);
                    // Colour is pushed to air again only when the request carries a "renk" object.
                    if (args["renk"] is JsonObject) await ReapplyKjColorToAirAsync(item);
                    islem = "KJ güncelle";
                    break;
                case "kj.kaldir":
                    // The arguments are applied before stopping, so an incoming "cikis" wait is
                    // already on the card when StopTemplateKjAsync runs. The stop is sent whatever
                    // IsOnAir says.
                    item = FindTemplateKj(id) ?? throw new InvalidOperationException("Bu KJ yayında değil.");
                    ApplyRemoteTemplateArgs(item, args);
                    await StopTemplateKjAsync(item, 1, true);
                    item.IsOnAir = false;
                    LogAsRun("GRAFİK KALDIRILDI", item.Name, KjTypeDisplayName(item.Type), null, item.Source);
                    islem = "KJ kaldır";
                    break;
                // Any other kj.* command falls through to preview. It leaves IsOnAir unchanged.
                default: // kj.onizle
                    item = GetOrCreateTemplateKj(id, args["ad"]?.GetValue<string>());
                    ApplyRemoteTemplateArgs(item, args);
                    await PreviewKjItemAsync(item);
                    islem = "KJ önizle";
                    break;
            }
            await AfterKjRemoteChangeAsync();
            WriteRemoteAsRun(r, islem, null, item.SafeName);
            // The reply echoes the id exactly as received, including an empty one.
            return ControlResponse.Basarili(r.Id, new { sablonId = id, cikista = item.IsOnAir, katman = item.Layer });
        }
        catch (InvalidOperationException exception)
        {
            return ControlResponse.Hatali(r.Id, exception.Message);
        }
    }

    /// <summary>Şablon verisini ("veri"), çıkış beklemesini ("cikis") ve renk ayarlarını ("renk") karta yazar.</summary>
    private static void ApplyRemoteTemplateArgs(KjItem item, JsonObject args)
    {
        // Each field is written only when its key is present with the right JSON kind; missing
        // keys leave the card's current values.
        if (args["veri"] is JsonObject veri)
            item.TemplateData = SerializeTemplateData(veri);
        // Only a positive integer is taken, so 0, negative or non-integer values keep the old out
        // time.
        if (args["cikis"] is JsonValue cikis && cikis.TryGetValue<int>(out var ms) && ms > 0)
            item.TemplateOutMs = ms;
        // ApplyRemoteKjColor returns error text or null. By the time it throws, "veri" and "cikis"
        // have already been written to the card.
        if (ApplyRemoteKjColor(item, args["renk"]) is { } hata)
            throw new InvalidOperationException(hata);
    }

    /// <summary>Tek bir ref (RemoteItem'daki kimlik özeti) ile listedeki öğe; ref yoksa ya da öğe yoksa null.</summary>
    private PlaylistItem? PlaylistItemByRef(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<int>(out var r) ? _playlistItems.FirstOrDefault(x => RuntimeHelpers.GetHashCode(x) == r) : null;

    /// <summary>
    /// A missing or non-array "refler" gives an empty list, and unknown refs are dropped. Distinct
    /// collapses repeats, so refs [7, 7] yield one item.
    /// </summary>
    private List<PlaylistItem> PlaylistItemsByRefs(JsonNode? refs) =>
        (refs as JsonArray ?? new JsonArray()).Select(PlaylistItemByRef).OfType<PlaylistItem>().Distinct().ToList();

    private object? RemotePlaylistItemDetails(JsonObject args, out string? hata)
    {
        var item = FindPlaylistItemByRef(args, out hata);
        // An unknown ref returns null, with the error text from FindPlaylistItemByRef. Otherwise
        // it returns the summary at the item's current index plus a clone of the item.
        return item == null ? null : new { oge = RemoteItem(item, _playlistItems.IndexOf(item)), ayrinti = ClonePlaylistItem(item) };
    }

    private string? RemotePlaylistDeleteMany(JsonObject args)
    {
        var items = PlaylistItemsByRefs(args["refler"]);
        if (items.Count == 0) return "Öğe listede bulunamadı (liste bu arada değişmiş olabilir). Listeyi yenileyin.";
        // The whole request is refused, with nothing removed, when the playing item is among the
        // refs.
        if (_currentPlayingItem != null && items.Contains(_currentPlayingItem)) return "Yayındaki öğe web'den silinemez.";
        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        // The prepared next item is dropped only when the item right after the playing one is
        // deleted. For example, with the playing item at index 2, deleting index 3 invalidates it,
        // while deleting index 5 does not.
        if (currentIndex >= 0 && currentIndex + 1 < _playlistItems.Count && items.Contains(_playlistItems[currentIndex + 1]))
            InvalidatePreparedNext();
        foreach (var item in items) _playlistItems.Remove(item);
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>Belirtilen öğeyle aynı olan (aynı medya) bütün öğeleri siler; yayındaki öğe kalır.</summary>
    private string? RemotePlaylistDeleteSame(JsonObject args, out int silinen)
    {
        silinen = 0;
        var item = FindPlaylistItemByRef(args, out var hata);
        if (item == null) return hata;
        var key = GetPlaylistDuplicateKey(item);
        if (string.IsNullOrWhiteSpace(key)) return "Öğe için karşılaştırma bilgisi bulunamadı.";
        // Matching uses the duplicate-key string and skips the playing item. The referenced item
        // itself is also removed unless it is the one playing.
        var same = _playlistItems.Where(x => !ReferenceEquals(x, _currentPlayingItem) && GetPlaylistDuplicateKey(x) == key).ToList();
        // This invalidation is unconditional, because matching items can sit anywhere, including
        // the next slot.
        InvalidatePreparedNext();
        foreach (var x in same) _playlistItems.Remove(x);
        silinen = same.Count;
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>"refler" öğelerini "hedef" öğenin arkasına (yoksa sona) kopyalar; "kes" ile taşır.</summary>
    private string? RemotePlaylistPaste(JsonObject args, out int eklenen)
    {
        eklenen = 0;
        var items = PlaylistItemsByRefs(args["refler"]);
        if (items.Count == 0) return "Yapıştırılacak öğe bulunamadı. Listeyi yenileyin.";
        bool kes = args["kes"]?.GetValue<bool>() == true;
        if (kes && _currentPlayingItem != null && items.Contains(_currentPlayingItem)) return "Yayındaki öğe taşınamaz.";
        var hedef = PlaylistItemByRef(args["hedef"]);
        // For a cut, items are removed before any index is computed, so the indexes below refer to
        // the list without them.
        if (kes)
            foreach (var item in items) _playlistItems.Remove(item);
        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        // If the target is unknown, or was itself removed by the cut, the items go to the end.
        int index = hedef != null && _playlistItems.Contains(hedef) ? _playlistItems.IndexOf(hedef) + 1 : _playlistItems.Count;
        // Nothing is inserted at or before the playing item. For example, with the playing item at
        // 4 and the target at 1, index 2 is raised to 5.
        index = Math.Max(index, currentIndex + 1);
        // Inserting directly after the playing item changes what plays next.
        if (index == currentIndex + 1) InvalidatePreparedNext();
        // A copy inserts clones, while a cut reinserts the same objects, so their refs stay valid.
        foreach (var item in kes ? items : items.Select(ClonePlaylistItem).ToList())
            _playlistItems.Insert(index++, item);
        eklenen = items.Count;
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>Web'deki "Öğe ayarları": "oge" içindeki düzenlenebilir alanlar denetlenip öğeye yazılır.</summary>
    private string? RemotePlaylistUpdateItem(JsonObject args)
    {
        var item = FindPlaylistItemByRef(args, out var hata);
        if (item == null) return hata;
        PlaylistItem? gelen;
        // Any deserialization exception is reported as an invalid format.
        try { gelen = args["oge"]?.Deserialize<PlaylistItem>(RemoteItemJson); }
        catch { return "Öğe biçimi geçersiz."; }
        if (gelen == null) return "Öğe ayarları gelmedi.";

        // Null KJ entries are discarded before the limit of 40 is checked.
        var kjler = (gelen.MediaKjItems ?? new List<MediaKjItem>()).Where(x => x != null).ToList();
        if (kjler.Count > 40) return "Bir öğede en fazla 40 KJ olabilir.";
        // KJs are sanitized against the item's current list, and an error aborts before any field
        // is written.
        var kjHata = SanitizeRemoteMediaKjItems(kjler, item.MediaKjItems, CreateRemoteSanitizeContext());
        if (kjHata != null) return kjHata;
        SanitizeRemoteVideoLut(gelen, item.VideoLut);

        // The title is replaced only by non-blank text, trimmed. A null note becomes an empty
        // string.
        if (!string.IsNullOrWhiteSpace(gelen.Title)) item.Title = gelen.Title.Trim();
        item.Note = gelen.Note ?? "";
        // Trims are floored at 0 and volume is clamped to 0..2, so 3.5 becomes 2.
        item.TrimStartSeconds = Math.Max(0, gelen.TrimStartSeconds);
        item.TrimEndSeconds = Math.Max(0, gelen.TrimEndSeconds);
        item.VideoVolume = Math.Clamp(gelen.VideoVolume, 0, 2);
        item.VideoLogoMode = gelen.VideoLogoMode;
        item.VideoLiveLogoEnabled = gelen.VideoLiveLogoEnabled;
        item.VideoNewsTickerEnabled = gelen.VideoNewsTickerEnabled;
        item.VideoLut = gelen.VideoLut;
        item.MediaKjItems = kjler;
        int currentIndex = _currentPlayingItem == null ? -1 : _playlistItems.IndexOf(_currentPlayingItem);
        // Only an edit to the item right after the playing one invalidates the prepared next item.
        if (_playlistItems.IndexOf(item) == currentIndex + 1) InvalidatePreparedNext();
        RefreshPlaylistAfterEdit();
        SavePlayoutSessionState();
        return null;
    }

    /// <summary>"cikis" adlı çıkışı "ac" durumuna getirir (yoksa tersine çevirir); işi çıkışın kendi düğmesi yapar.</summary>
    private Task<string?> RemoteSetOutputAsync(JsonObject args)
    {
        // Each known output name maps to its button and its current on/off flag. An unknown name
        // yields a null button.
        var ad = args["cikis"]?.GetValue<string>() ?? "";
        (Button? button, bool on) = ad switch
        {
            "harici" => (ExternalButton, _externalEnabled),
            "ndi" => (NdiOutputButton, _ndiOutputEnabled),
            "omt" => (OmtOutputButton, _omtOutputEnabled),
            "tamEkran" => (FullscreenButton, _fullscreenEnabled),
            "yayin" => (StreamButton, _streamEnabled),
            "rtukKayit" => (RtukRecordButton, _rtukRecordEnabled),
            "sanalKamera" => (VirtualCameraButton, _virtualCameraEnabled),
            _ => ((Button?)null, false)
        };
        if (button == null) return Task.FromResult<string?>("Bilinmeyen çıkış: " + ad);
        // Without "ac" the target is the opposite of the current state, so the output toggles.
        // When the target equals the current state nothing is clicked: for example, on=true with
        // ac=true sends no click. Raising Click runs the same handler as a user click.
        if ((args["ac"]?.GetValue<bool>() ?? !on) != on)
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
        return Task.FromResult<string?>(null);
    }
}
