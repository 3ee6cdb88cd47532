/*
 * Defines the web permission keys and how a user's permission list is cleaned and checked. It also
 * relays the live MPEG-TS preview, which arrives as UDP on the loopback address, to WebSocket
 * viewers, each with its own bounded queue, and it logs web actions to daily tab-separated files
 * and reads them back. IzleAsync registers a viewer with CanliDagitici and calls BaslatAsync,
 * which opens the UDP socket, starts the receive loop and the watchdog, and asks the playout
 * channel for the preview. The receive loop hands each datagram to every viewer queue through
 * Yayinla, and each viewer loop drains its queue and sends binary frames. GozetAsync checks once a
 * second, requests the stream again when data stops, and calls DurdurAsync once no viewer has been
 * connected for BosBekleme; BaslatAsync and DurdurAsync share _calisma under one semaphore.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Linq;
using System.Net;
using System.Security.Claims;

namespace LanviTec.Server.Guvenlik
{
    /// <summary>
    /// Web arayüzü yetkileri. Her işlem tek bir yetki ister; kullanıcının elinde
    /// yoksa işlem reddedilir (sunucu tarafında). "izle" tüm giriş yapanlara verilir.
    /// </summary>
    public static class Yetkiler
    {
        /// <summary>
        /// Master list of valid keys: Gecerli checks only against Anahtar here, so a new key must
        /// be added to this list, not just as a constant below, or Temizle will drop it.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Anahtar, string Ad, string Aciklama)> Tumu =
        [
            ("izle","İzleme","Yayını, listeyi ve günlükleri görür; komut gönderemez."),
            ("yayin","Yayına Müdahale","Sonraki, durdur/devam, dolgu, stop, liste düzenleme, logo ve bant."),
            ("kj_yayin","KJ Yayını","KJ'leri yayına alır, günceller, kaldırır; KJ listelerini düzenler."),
            ("kj_tasarim","KJ Tasarımı","KJ şablonlarını tasarlar, değiştirir, siler."),
            ("medya","Medya Düzenleme","Medya bilgilerini ve kategorileri düzenler, dosya yükler."),
            ("liste","Liste Hazırlama","Kayıtlı yayın listelerini hazırlar ve düzenler."),
            ("haber_bandi","Haber Bandı","Haber bandına haber, son dakika, yol durumu ve iletişim bilgisi yazar; bandın ayarlarını değiştirir."),
            ("yonetici","Yönetici","Her şey + kullanıcı ve rol yönetimi + işlem kayıtları."),
        ];

        /// <summary>
        /// These constants must equal the Anahtar strings in Tumu exactly, because Gecerli and Var
        /// compare with case-sensitive equality.
        /// </summary>
        public const string Izle = "izle"; public const string Yayin = "yayin"; public const string KjYayin = "kj_yayin";
        public const string KjTasarim = "kj_tasarim"; public const string Medya = "medya"; public const string Liste = "liste";
        public const string HaberBandi = "haber_bandi";
        public const string Yonetici = "yonetici";

        /// <summary>Yönetici ekranında gösterilen hazır roller.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Ad, string[] Yetki)> HazirRoller =
        [
            ("İzleyici", [Izle]),
            ("KJ Operatörü", [Izle, KjYayin, HaberBandi]),
            ("Grafiker", [Izle, KjTasarim, KjYayin]),
            ("Haber Editörü", [Izle, HaberBandi]),
            ("Medya Editörü", [Izle, Medya, Liste]),
            ("Yayın Sorumlusu", [Izle, Yayin, KjYayin, Liste, HaberBandi]),
            ("Yönetici", [Izle, Yayin, KjYayin, KjTasarim, Medya, Liste, HaberBandi, Yonetici]),
        ];

        /// <summary>
        /// Case-sensitive match against Tumu, and all keys there are lowercase; Temizle lowercases
        /// input before calling this.
        /// </summary>
        public static bool Gecerli(string yetki) => Tumu.Any(x => x.Anahtar == yetki);

        /// <summary>
        /// Normalizes a stored or submitted list. The result always starts with izle. Each entry is
        /// trimmed and lowercased, and unknown keys and repeats are dropped while first-seen order
        /// is kept. Example: [" YAYIN", "yayin", "foo", null] gives ["izle", "yayin"].
        /// </summary>
        public static System.Collections.Generic.List<string> Temizle(System.Collections.Generic.IEnumerable<string> yetkiler)
        {
            var sonuc = new System.Collections.Generic.List<string> { Izle };
            // A null collection is treated as empty, so the result is just ["izle"].
            foreach (string y in yetkiler ?? [])
            {
                // A null entry becomes an empty string, which fails Gecerli and is skipped.
                string t = (y ?? "").Trim().ToLowerInvariant();
                if (Gecerli(t) && !sonuc.Contains(t)) sonuc.Add(t);
            }
            return sonuc;
        }

        /// <summary>
        /// Izle is granted even without looking at the list. Yonetici grants every other
        /// permission, and otherwise the exact key must be present. Comparison is case-sensitive,
        /// so the list should come from Temizle.
        /// </summary>
        public static bool Var(System.Collections.Generic.IEnumerable<string> kullaniciYetkileri, string gereken)
        {
            if (gereken == Izle) return true;
            return kullaniciYetkileri.Contains(Yonetici) || kullaniciYetkileri.Contains(gereken);
        }
    }

}

namespace LanviTec.Server.Altyapi
{
    /// <summary>
    /// Canlı yayın görüntüsünü (UDP ile gelen MPEG-TS) web tarayıcılarına WebSocket
    /// üzerinden dağıtır. Her izleyicinin kendi kuyruğu vardır; yavaş izleyicinin
    /// kuyruğu taşınca bekleyen paketleri atılır, diğer izleyiciler etkilenmez.
    /// </summary>
    public sealed class CanliDagitici
    {
        /// <summary>
        /// Default per-viewer queue limit in bytes (229376).
        /// </summary>
        public const int VarsayilanKuyrukSiniri = 224 * 1024;
        private readonly int _kuyrukSiniri;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, Izleyici> _izleyiciler = new();
        /// <summary>
        /// Ticks of the most recent viewer removal, read and written with Interlocked because Cikar
        /// and DurmaZamani run on different threads. It starts at DateTime.MinValue, so with no
        /// viewer ever added DurmaZamani is already true.
        /// </summary>
        private long _sonAyrilis = System.DateTime.MinValue.Ticks;

        /// <summary>
        /// Limits below 1 are raised to 1.
        /// </summary>
        public CanliDagitici(int kuyrukSiniri = VarsayilanKuyrukSiniri) => _kuyrukSiniri = System.Math.Max(1, kuyrukSiniri);
        public int IzleyiciSayisi => _izleyiciler.Count;

        /// <summary>
        /// Returns null once the current count has reached enCokIzleyici; otherwise it registers a
        /// new viewer under its own Kimlik.
        /// </summary>
        public Izleyici? Ekle(int enCokIzleyici = int.MaxValue)
        {
            if (_izleyiciler.Count >= enCokIzleyici) return null;
            var izleyici = new Izleyici(_kuyrukSiniri);
            _izleyiciler[izleyici.Kimlik] = izleyici;
            return izleyici;
        }

        /// <summary>
        /// The stop timer is moved only when the viewer was really removed, so a second call for
        /// the same viewer does not delay shutdown.
        /// </summary>
        public void Cikar(Izleyici izleyici, System.DateTime simdi)
        {
            if (_izleyiciler.TryRemove(izleyici.Kimlik, out _))
                System.Threading.Interlocked.Exchange(ref _sonAyrilis, simdi.Ticks);
        }

        /// <summary>
        /// Empty packets are ignored. The same array is queued for every viewer without copying, so
        /// its contents must not change after this call.
        /// </summary>
        public void Yayinla(byte[] paket)
        {
            if (paket.Length == 0) return;
            foreach (Izleyici izleyici in _izleyiciler.Values)
                izleyici.Yaz(paket);
        }

        /// <summary>İzleyen kalmadı ve beklenen süre geçti mi?</summary>
        public bool DurmaZamani(System.DateTime simdi, System.TimeSpan bekleme) =>
            _izleyiciler.IsEmpty && simdi - new System.DateTime(System.Threading.Interlocked.Read(ref _sonAyrilis)) > bekleme;

        /// <summary>Tek izleyicinin paket kuyruğu. Bağlantısı yavaşsa kuyruğu taşar; izleme
        /// canlı tutulsun diye bekleyen paketler silinip en yeni paketten devam edilir.</summary>
        public sealed class Izleyici
        {
            public System.Guid Kimlik { get; } = System.Guid.NewGuid();
            private readonly int _sinir;
            /// <summary>
            /// Running total of the bytes in _kuyruk; Yaz adds to it and Bosalt subtracts from it
            /// for each packet.
            /// </summary>
            private int _bayt;
            /// <summary>
            /// Set by AlAsync when it finds the queue empty; Yaz completes it to wake the reader.
            /// </summary>
            private System.Threading.Tasks.TaskCompletionSource<bool>? _bekleyen;
            private readonly object _kilit = new();
            private readonly System.Collections.Generic.Queue<byte[]> _kuyruk = new();

            internal Izleyici(int sinir) => _sinir = sinir;
            /// <summary>
            /// Counts every discarded packet, both those flushed on overflow and those too large
            /// for the reader's buffer.
            /// </summary>
            public long AtilanPaket { get; private set; }
            /// <summary>
            /// Counts overflow flushes only.
            /// </summary>
            public int Atlama { get; private set; }

            public int BekleyenBayt { get { lock (_kilit) return _bayt; } }

            /// <summary>
            /// Example with the default limit 229376: 229000 bytes queued and a 1316-byte packet
            /// arrives; 230316 exceeds the limit, so the queued packets are added to AtilanPaket,
            /// Atlama increases, the queue is emptied, and the new packet is queued with _bayt =
            /// 1316. A packet larger than the limit is still queued when the queue is empty.
            /// </summary>
            internal void Yaz(byte[] paket)
            {
                System.Threading.Tasks.TaskCompletionSource<bool>? uyandir;
                lock (_kilit)
                {
                    // Kuyruk sınırı aşılırsa bekleyen tümü atılır; kalanı göndermek izlemeyi
                    // sürekli geride bırakırdı. En yeni paket her koşulda kabul edilir.
                    if (_kuyruk.Count > 0 && _bayt + paket.Length > _sinir)
                    {
                        AtilanPaket += _kuyruk.Count;
                        Atlama++;
                        _kuyruk.Clear();
                        _bayt = 0;
                    }
                    _kuyruk.Enqueue(paket);
                    _bayt += paket.Length;
                    // The waiter is taken and cleared inside the lock so that the next empty-queue
                    // AlAsync creates a new one; it is completed outside the lock.
                    uyandir = _bekleyen;
                    _bekleyen = null;
                }
                uyandir?.TrySetResult(true);
            }

            /// <summary>Kuyruktakilerin hepsini verilen arabelleğe doldurur; boşsa kısa süre bekler.</summary>
            public async System.Threading.Tasks.Task<int> AlAsync(byte[] hedef, System.TimeSpan enCok, System.Threading.CancellationToken iptal)
            {
                System.Threading.Tasks.Task bekleme;
                lock (_kilit)
                {
                    if (_kuyruk.Count > 0) return Bosalt(hedef);
                    // An existing waiter is reused. RunContinuationsAsynchronously keeps Yaz,
                    // which runs on the UDP receive loop, from running the viewer's send code
                    // inline.
                    _bekleyen ??= new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                    bekleme = _bekleyen.Task;
                }
                try { await bekleme.WaitAsync(enCok, iptal); }
                catch (System.TimeoutException) { return 0; }
                lock (_kilit) return Bosalt(hedef);
            }

            /// <summary>
            /// Caller must hold _kilit. Whole packets are copied in queue order while they fit. The
            /// first packet that does not fit stays queued once something has been copied; a packet
            /// larger than the whole buffer is dropped and counted. Example: 65536-byte buffer and
            /// queue [40000, 30000]: the first is copied, 70000 exceeds 65536, and 40000 is
            /// returned with the second left queued.
            /// </summary>
            private int Bosalt(byte[] hedef)
            {
                int doldu = 0;
                while (_kuyruk.Count > 0)
                {
                    byte[] parca = _kuyruk.Peek();
                    if (doldu + parca.Length > hedef.Length)
                    {
                        if (doldu != 0) break;
                        _kuyruk.Dequeue();
                        _bayt -= parca.Length;
                        AtilanPaket++;
                        continue;
                    }
                    _kuyruk.Dequeue();
                    _bayt -= parca.Length;
                    System.Buffer.BlockCopy(parca, 0, hedef, doldu, parca.Length);
                    doldu += parca.Length;
                }
                return doldu;
            }
        }
    }

    /// <summary>
    /// Tüm canlı izleyenler için tek UDP alıcısı. İlk izleyici gelince görüntü üreticisinden
    /// önizleme akışı istenir; izleyen kalmayınca bir süre sonra akış kapatılır.
    /// Kabul edilen izleyici sayısına sınır konur.
    /// </summary>
    public sealed class CanliYayinAktarici : System.IDisposable
    {
        public const int EnCokIzleyici = 32;
        /// <summary>RFC 6455 "Try Again Later" kapanış kodu.</summary>
        private const System.Net.WebSockets.WebSocketCloseStatus SonraTekrarDene = (System.Net.WebSockets.WebSocketCloseStatus)1013;
        private readonly PlayoutKanali _kanal;
        private readonly int _port;
        /// <summary>
        /// Non-null while the receive loop and watchdog run; null means stopped. Changed only under
        /// _kilit.
        /// </summary>
        private System.Threading.CancellationTokenSource? _calisma;
        private readonly CanliDagitici _dagitici = new();
        private readonly System.Threading.SemaphoreSlim _kilit = new(1, 1);
        private System.Threading.Tasks.Task _alma = System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// Time of the last loopback datagram; GozetAsync uses it to detect a stalled stream.
        /// </summary>
        private System.DateTime _sonVeri = System.DateTime.MinValue;
        /// <summary>
        /// Time of the last preview request, used to space out repeated requests.
        /// </summary>
        private System.DateTime _sonIstek = System.DateTime.MinValue;
        /// <summary>Son izleyici ayrıldıktan sonra akış kapatılmadan önce beklenen süre.</summary>
        private static readonly System.TimeSpan BosBekleme = System.TimeSpan.FromSeconds(20);
        private static readonly System.TimeSpan GonderimSuresi = System.TimeSpan.FromSeconds(8);
        /// <summary>
        /// Limits start attempts to one per 5 seconds; DurdurAsync resets it so a restart after a
        /// stop is not delayed.
        /// </summary>
        private System.DateTime _sonBaslatma = System.DateTime.MinValue;

        /// <summary>Son önizleme isteğinin ya da başlatmanın hata iletisi.</summary>
        public string? SonHata { get; private set; }

        public CanliYayinAktarici(SunucuAyarlari ayarlar, PlayoutKanali kanal)
        {
            _kanal = kanal;
            // The UDP listen port is the server port plus 50; the same port is sent to the
            // producer in IsteAsync.
            _port = ayarlar.Port + 50;
        }

        public int IzleyiciSayisi => _dagitici.IzleyiciSayisi;
        /// <summary>
        /// Only a snapshot; the binding check is in Ekle.
        /// </summary>
        public bool YerVar => _dagitici.IzleyiciSayisi < EnCokIzleyici;

        /// <summary>Bir WebSocket izleyicisine kendi kuyruğundan akıtır.</summary>
        public async System.Threading.Tasks.Task IzleAsync(System.Net.WebSockets.WebSocket soket, string kullanici, System.Threading.CancellationToken iptal)
        {
            CanliDagitici.Izleyici? izleyici = _dagitici.Ekle(EnCokIzleyici);
            // A full server closes the socket with 1013 and returns without starting anything.
            if (izleyici is null) { try { await soket.CloseAsync(SonraTekrarDene, "", System.Threading.CancellationToken.None); } catch { } return; }
            LanviTec.App.Core.Logging.AppLog.Info($"Canlı izleme: {kullanici} bağlandı ({_dagitici.IzleyiciSayisi} izleyici).");
            // No-op when already running or within the 5-second throttle; start failures are
            // caught and stored in SonHata, so the viewer stays connected and the loop retries.
            await BaslatAsync();

            try
            {
                // Reads the client's frames so that a close handshake is noticed; this loop itself
                // never receives. The loop ends when that task completes.
                System.Threading.Tasks.Task okuma = KapanisiBekleAsync(soket, iptal);
                // One 64 KiB buffer per viewer; several queued packets are joined into each binary
                // message.
                byte[] birlesik = new byte[1 << 16];
                while (soket.State == System.Net.WebSockets.WebSocketState.Open && !okuma.IsCompleted)
                {
                    // The 2-second wait lets the loop recheck socket state and _calisma even
                    // without data.
                    int doldu = await izleyici.AlAsync(birlesik, System.TimeSpan.FromSeconds(2), iptal);
                    if (doldu == 0)
                    {
                        // A viewer being present keeps DurdurAsync from stopping, so _calisma is
                        // null here only after a failed or throttled start; this retries it.
                        if (_calisma is null) await BaslatAsync();
                        continue;
                    }
                    using System.Threading.CancellationTokenSource zamanasimi = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(iptal);
                    // A send that cannot finish within 8 seconds is cancelled; the resulting
                    // OperationCanceledException is caught below and disconnects the viewer.
                    zamanasimi.CancelAfter(GonderimSuresi);
                    await soket.SendAsync(new System.ArraySegment<byte>(birlesik, 0, doldu), System.Net.WebSockets.WebSocketMessageType.Binary, true, zamanasimi.Token);
                }
            }
            catch (System.Exception ex) when (ex is System.OperationCanceledException or System.Net.WebSockets.WebSocketException or System.IO.IOException or System.ObjectDisposedException) { }
            finally
            {
                _dagitici.Cikar(izleyici, System.DateTime.UtcNow);
                // Reports how many times the viewer's queue overflowed and was flushed.
                string not = izleyici.Atlama > 0 ? $" Yavaş bağlantı: {izleyici.Atlama} kez en yeni görüntüye atlatıldı." : "";
                LanviTec.App.Core.Logging.AppLog.Info($"Canlı izleme: {kullanici} ayrıldı ({_dagitici.IzleyiciSayisi} izleyici).{not}");
                // Closing is attempted only in states where a close can still be sent; errors are
                // ignored since the viewer is already removed.
                try { if (soket.State is System.Net.WebSockets.WebSocketState.Open or System.Net.WebSockets.WebSocketState.CloseReceived) await soket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", System.Threading.CancellationToken.None); } catch { }
            }
        }

        /// <summary>
        /// Discards incoming data and returns on a Close message, cancellation or any error; its
        /// completion is what stops IzleAsync's send loop.
        /// </summary>
        private static async System.Threading.Tasks.Task KapanisiBekleAsync(System.Net.WebSockets.WebSocket soket, System.Threading.CancellationToken iptal)
        {
            var tampon = new byte[256];
            try
            {
                while (soket.State == System.Net.WebSockets.WebSocketState.Open && !iptal.IsCancellationRequested)
                {
                    System.Net.WebSockets.WebSocketReceiveResult sonuc = await soket.ReceiveAsync(new System.ArraySegment<byte>(tampon), iptal);
                    if (sonuc.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs under the semaphore shared with DurdurAsync. It binds a UDP socket on loopback,
        /// starts the receive loop and the watchdog with one token, and then asks the producer for
        /// the stream. If binding throws, _calisma stays null and the next attempt waits out the
        /// 5-second throttle.
        /// </summary>
        private async System.Threading.Tasks.Task BaslatAsync()
        {
            await _kilit.WaitAsync();
            try
            {
                if (_calisma is not null) return;
                if (System.DateTime.UtcNow - _sonBaslatma < System.TimeSpan.FromSeconds(5)) return;
                _sonBaslatma = System.DateTime.UtcNow;
                System.Net.Sockets.UdpClient udp = new(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, _port));
                // 4 MiB receive buffer to absorb bursts.
                udp.Client.ReceiveBufferSize = 4 << 20;
                var cts = new System.Threading.CancellationTokenSource();
                System.Threading.CancellationToken t = cts.Token;
                _calisma = cts;
                // With _sonVeri at MinValue the watchdog treats data as missing, but _sonIstek is
                // set by IsteAsync below, so the next request comes after at least 10 seconds.
                _sonVeri = System.DateTime.MinValue;
                _alma = System.Threading.Tasks.Task.Run(() => AlAsync(udp, t));
                // The watchdog task is not kept; it ends through the token or after a successful
                // DurdurAsync.
                _ = System.Threading.Tasks.Task.Run(() => GozetAsync(t));
                // The semaphore stays held for this request, up to its 10-second timeout, so
                // concurrent starts wait for it.
                await IsteAsync(true);
            }
            catch (System.Exception ex)
            {
                SonHata = "Canlı görüntü başlatılamadı: " + ex.Message;
                LanviTec.App.Core.Logging.AppLog.Warn(ex, SonHata);
            }
            finally { _kilit.Release(); }
        }

        /// <summary>
        /// _sonIstek is set before sending, so the watchdog's 10-second spacing counts from the
        /// attempt even if it fails. SonHata is cleared on success and set to the reported error
        /// otherwise.
        /// </summary>
        private async System.Threading.Tasks.Task IsteAsync(bool yeniden)
        {
            _sonIstek = System.DateTime.UtcNow;
            LanviTec.App.Core.Remote.ControlResponse sonuc = await _kanal.GonderAsync("onizleme.baslat", new { port = _port, yeniden }, zamanAsimi: System.TimeSpan.FromSeconds(10));
            SonHata = sonuc.Ok ? null : sonuc.Hata;
        }

        /// <summary>
        /// The socket is disposed when the loop ends, freeing the port for the next start. Socket
        /// errors on a single receive are skipped and the loop continues.
        /// </summary>
        private async System.Threading.Tasks.Task AlAsync(System.Net.Sockets.UdpClient udp, System.Threading.CancellationToken t)
        {
            using (udp)
            {
                while (!t.IsCancellationRequested)
                {
                    System.Net.Sockets.UdpReceiveResult g;
                    try { g = await udp.ReceiveAsync(t); }
                    catch (System.OperationCanceledException) { return; }
                    catch (System.Net.Sockets.SocketException) { continue; }
                    // Yalnız bu makineden gelen paketler dağıtılır.
                    if (System.Net.IPAddress.IsLoopback(g.RemoteEndPoint.Address)) { _sonVeri = System.DateTime.UtcNow; _dagitici.Yayinla(g.Buffer); }
                }
            }
        }

        /// <summary>
        /// Once a second it first checks whether to stop, then every 10 seconds asks the producer
        /// whether the preview is active, then checks for a data gap.
        /// </summary>
        private async System.Threading.Tasks.Task GozetAsync(System.Threading.CancellationToken t)
        {
            System.DateTime sonDurumSorgusu = System.DateTime.UtcNow;
            while (!t.IsCancellationRequested)
            {
                try { await System.Threading.Tasks.Task.Delay(1000, t); }
                catch (System.OperationCanceledException) { break; }
                System.DateTime simdi = System.DateTime.UtcNow;
                // DurdurAsync returns false when a viewer joined in the meantime, and watching
                // continues.
                if (_dagitici.DurmaZamani(simdi, BosBekleme) && await DurdurAsync()) break;
                // Önizleme üretici tarafında kapanmışsa yeniden istenir.
                if (simdi - sonDurumSorgusu > System.TimeSpan.FromSeconds(10))
                {
                    sonDurumSorgusu = simdi;
                    LanviTec.App.Core.Remote.ControlResponse durum = await _kanal.GonderAsync("onizleme.devam", zamanAsimi: System.TimeSpan.FromSeconds(5));
                    // Only an explicit false for aktif triggers a new request; a missing or null
                    // value does nothing.
                    if (durum.Ok && durum.Veri?["aktif"]?.GetValue<bool>() is false)
                        await IsteAsync(true);
                }
                // Veri kesildiyse ve son istekten beri yeterince geçtiyse akış yeniden istenir.
                if (simdi - _sonVeri > System.TimeSpan.FromSeconds(6) && simdi - _sonIstek > System.TimeSpan.FromSeconds(10))
                    await IsteAsync(true);
            }
        }

        /// <summary>
        /// Rechecks the viewer count under the semaphore, so a viewer that arrived after
        /// DurmaZamani keeps the stream running. It then cancels both loops, clears the throttle,
        /// and waits up to 2 seconds for the receive loop to release the socket before telling the
        /// producer to stop.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DurdurAsync()
        {
            await _kilit.WaitAsync();
            try
            {
                if (_dagitici.IzleyiciSayisi > 0) return false;
                _calisma?.Cancel();
                _calisma = null;
                _sonBaslatma = System.DateTime.MinValue;
                try { await _alma.WaitAsync(System.TimeSpan.FromSeconds(2)); } catch { }
                await _kanal.GonderAsync("onizleme.durdur", zamanAsimi: System.TimeSpan.FromSeconds(5));
                LanviTec.App.Core.Logging.AppLog.Info("Canlı izleme: izleyen kalmadı, izleme yayını kapatıldı.");
                return true;
            }
            finally { _kilit.Release(); }
        }

        /// <summary>
        /// Only cancels the loops; it neither waits for them nor sends the stop request.
        /// </summary>
        public void Dispose() { try { _calisma?.Cancel(); } catch { } }
    }
}

namespace LanviTec.Server.Altyapi
{
    /// <summary>Web üzerinden yapılan işlemlerin günlük dosyası.</summary>
    public sealed class IslemKaydi
    {
        private readonly string _klasor;
        private readonly object _kilit = new();

        /// <summary>
        /// One file is written per local date into this folder.
        /// </summary>
        public IslemKaydi(SunucuAyarlari ayarlar) { _klasor = ayarlar.IslemKaydiKlasoru; }

        /// <summary>
        /// Appends one line to web-yyyy-MM-dd.tsv for the local date, writing the header first when
        /// the file is new. StreamWriter writes the UTF-8 byte order mark only at stream position
        /// 0, so it appears only at the start of a new file. The lock serializes writers of this
        /// instance, FileShare.ReadWrite lets Oku read at the same time, and every error is
        /// swallowed so logging never breaks the logged action.
        /// </summary>
        public void Yaz(string kullanici, string ip, string islem, string ayrinti, string sonuc)
        {
            try
            {
                var zaman = System.DateTime.Now;
                string yol = System.IO.Path.Combine(_klasor, "web-" + zaman.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".tsv");
                string satir = string.Join('\t', zaman.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), Temiz(kullanici), Temiz(ip), Temiz(islem), Temiz(ayrinti), Temiz(sonuc)) + "\r\n";
                lock (_kilit)
                {
                    bool yeni = !System.IO.File.Exists(yol);
                    using var akim = new System.IO.FileStream(yol, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                    using var yazici = new System.IO.StreamWriter(akim, new System.Text.UTF8Encoding(true));
                    if (yeni) yazici.Write("Zaman\tKullanıcı\tIP\tİşlem\tAyrıntı\tSonuç\r\n");
                    yazici.Write(satir);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the date part of each log file name, newest first; the yyyy-MM-dd form sorts by
        /// text in date order.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Gunler()
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(_klasor, "web-*.tsv"), f => System.IO.Path.GetFileNameWithoutExtension(f)?["web-".Length..] ?? ""), x => x));
        }

        /// <summary>
        /// gun must parse exactly as yyyy-MM-dd before it is used in the path, so no other form
        /// reaches Path.Combine. The header line is skipped and rows come back newest first, at
        /// most enFazla. Example: header plus 5 rows with enFazla 2 gives rows 5 and 4; a row
        /// written by Yaz splits into 6 fields.
        /// </summary>
        public System.Collections.Generic.List<string[]> Oku(string gun, int enFazla = 2000)
        {
            if (!System.DateTime.TryParseExact(gun, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) return [];
            string yol = System.IO.Path.Combine(_klasor, "web-" + gun + ".tsv");
            if (!System.IO.File.Exists(yol)) return [];
            using var akim = new System.IO.FileStream(yol, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var okuyucu = new System.IO.StreamReader(akim, System.Text.Encoding.UTF8);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Reverse(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(okuyucu.ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries), 1), s => s.TrimEnd('\r').Split('\t'))), enFazla));
        }

        /// <summary>
        /// Tabs and line breaks become spaces so each entry stays one line with six columns; null
        /// becomes empty.
        /// </summary>
        private static string Temiz(string? s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
