using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Runtime;

namespace LanviTec.App.Services;

/// <summary>
/// CasparCG AMCP bağlantısı (port 5250).
///
/// Güvenli tasarım: her AMCP transaction ATOMİK ve gate içinde çalışır —
/// komut gönder, cevabı eksiksiz oku, sonra bırak. Böylece cevaplar
/// birbirine karışmaz.
/// Soket koparsa (hata veya zaman aşımı) bağlantı "kırık" işaretlenir ve
/// ConnectionLost olayı tetiklenir.
/// </summary>
public class EngineClient : IDisposable
{
    /// <summary>
    /// Allows one AMCP transaction at a time, so a reply is always read by the caller that sent its
    /// command.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TcpClient? _client;
    private NetworkStream? _stream;
    private AmcpResponseReader? _reader;
    /// <summary>
    /// Volatile because MarkBroken can set it while IsConnected is read without taking the gate.
    /// </summary>
    private volatile bool _broken = false;

    public string Host { get; private set; } = "127.0.0.1";
    public int Port { get; private set; } = RuntimeEnvironment.DefaultAmcpPort;

    /// <summary>Tek AMCP transaction için varsayılan zaman aşımı.</summary>
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>Son başarılı (cevap alınmış) AMCP iletişiminin UTC zamanı.</summary>
    public DateTime LastSuccessfulReplyUtc { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Bağlantı koptuğunda (beklenmedik) tetiklenir. Mesaj teknik neden içerir.
    /// </summary>
    public event Action<string>? ConnectionLost;

    public bool IsConnected
    {
        get
        {
            // A socket that reports Connected is still treated as down after a timeout or I/O
            // error marked it broken.
            return !_broken && (_client?.Connected ?? false) && _stream != null;
        }
    }

    /// <summary>
    /// CasparCG AMCP bağlantısı açar. Eski bağlantı varsa önce kapatır.
    /// </summary>
    public async Task ConnectAsync(string host = "127.0.0.1", int port = RuntimeEnvironment.DefaultAmcpPort)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Any previous socket is closed inside the gate so a command in flight cannot use it
            // halfway through.
            CloseSocket();

            Host = host;
            Port = port;

            var client = new TcpClient
            {
                NoDelay = true,
                ReceiveBufferSize = 262_144
            };

            // The connect attempt is capped at 10 seconds, separate from the command timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);

            _client = client;
            _stream = client.GetStream();
            _reader = new AmcpResponseReader(_stream);
            _broken = false;
            // Counts the connect as a successful reply so health checks do not see a stale time
            // right away.
            LastSuccessfulReplyUtc = DateTime.UtcNow;

            AppLog.Info($"Yayın motoru bağlantısı kuruldu: {host}:{port}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tek AMCP komutu gönderir ve cevabı ATOMİK olarak okur.
    /// </summary>
    public Task<string> SendAsync(string command)
        => SendAsync(command, null, CancellationToken.None);

    /// <summary>
    /// Tek AMCP komutu gönderir ve cevabı ATOMİK olarak okur.
    /// Her zaman CRLF sonlanır (CasparCG'nin beklediği tek doğru format).
    /// Hata/zaman aşımında bağlantı kırık işaretlenir ve istisna fırlatılır;
    /// böylece çağıranlar bağlantı durumunu bozmaz.
    /// </summary>
    public async Task<string> SendAsync(
        string command,
        TimeSpan? timeout,
        CancellationToken cancellationToken = default)
    {
        var clean = Amcp.SanitizeCommand(command);

        if (clean.Length == 0)
        {
            throw new ArgumentException("Boş AMCP komutu gönderilemez.", nameof(command));
        }

        var effectiveTimeout = timeout ?? DefaultTimeout;

        if (!IsConnected)
        {
            throw new InvalidOperationException("Yayın motoru bağlantısı yok.");
        }

        // Gate'i bounded sure bekle (kilitlenme olursa sonsuza kadar asılı kalma).
        if (!await _gate.WaitAsync(effectiveTimeout + TimeSpan.FromSeconds(10), cancellationToken)
                .ConfigureAwait(false))
        {
            throw new TimeoutException("Yayın motoru komut kuyruğu meşgul: " + Amcp.MaskSecrets(clean));
        }

        var watch = Stopwatch.StartNew();

        try
        {
            // Checked again under the gate because the connection may have broken while this call
            // was waiting.
            if (_client == null || _stream == null || _reader == null || _broken || !_client.Connected)
            {
                throw new InvalidOperationException("Yayın motoru bağlantısı yok.");
            }

            // Bir önceki işlemden kalmış (tanısız) veri varsa temizle.
            if (_reader.HasPendingData)
            {
                _reader.DiscardPending();
            }

            // CRLF is added here, so callers pass the command without a line ending.
            var bytes = Encoding.UTF8.GetBytes(clean + "\r\n");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(effectiveTimeout);

            try
            {
                await _stream.WriteAsync(bytes.AsMemory(0, bytes.Length), cts.Token).ConfigureAwait(false);
                await _stream.FlushAsync(cts.Token).ConfigureAwait(false);

                var response = await _reader.ReadResponseAsync(cts.Token).ConfigureAwait(false);

                LastSuccessfulReplyUtc = DateTime.UtcNow;
                if (watch.ElapsedMilliseconds > 1500)
                {
                    AppLog.Warn($"Yavaş AMCP cevabı ({watch.ElapsedMilliseconds} ms): {Amcp.MaskSecrets(clean)}");
                }

                return response;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Zaman aşımı (bizim iptalimiz) — soket eksik veri içerebilir: kır.
                MarkBroken($"AMCP zaman aşımı ({effectiveTimeout.TotalSeconds:0} sn): {Amcp.MaskSecrets(clean)}");
                // After a timeout a late reply could still arrive and be read as the answer to the
                // next command, so the socket is dropped.
                throw new TimeoutException("Yayın motoru zamanında cevap vermedi: " + Amcp.MaskSecrets(clean));
            }
            catch (OperationCanceledException)
            {
                // Çağıran iptal etti — geç gelen cevap sonraki komuta karışabilir: kır.
                MarkBroken("AMCP işlemi iptal edildi: " + Amcp.MaskSecrets(clean));
                throw;
            }
            catch (IOException ioEx)
            {
                MarkBroken("AMCP bağlantı hatası: " + ioEx.Message);
                throw;
            }
            catch (SocketException sockEx)
            {
                MarkBroken("AMCP soket hatası: " + sockEx.Message);
                throw;
            }
            catch (ObjectDisposedException disEx)
            {
                MarkBroken("AMCP bağlantısı kapatılmış: " + disEx.Message);
                // Rethrown as IOException so callers see the same exception type as other socket
                // faults.
                throw new IOException("Yayın motoru bağlantısı kapatılmış.", disEx);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Komutu 3 sn zaman aşımıyla gönderir; hataları sessizce yutar.
    /// </summary>
    public async Task SendQuietAsync(string command)
    {
        // Returns quietly without a connection; any failure still marks the socket broken inside
        // SendAsync.
        if (!IsConnected)
        {
            return;
        }

        try
        {
            await SendAsync(command, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// VERSION ile hafif sağlık kontrolü. Cevap 201 ile başlıyorsa true.
    /// Soketi yalnız iletişim başarısız olursa kırık işaretler.
    /// </summary>
    public async Task<bool> PingAsync(TimeSpan timeout)
    {
        if (!IsConnected)
        {
            return false;
        }

        try
        {
            var response = await SendAsync("VERSION", timeout).ConfigureAwait(false);
            // Any reply other than 201 returns false without breaking the connection.
            return response.StartsWith("201", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Bağlantıyı temiz kapatır (olay tetiklemez).</summary>
    public void Disconnect()
    {
        // Waits at most 2 seconds for a running command, then closes anyway; the gate is released
        // only if it was taken.
        bool acquired = _gate.Wait(TimeSpan.FromSeconds(2));

        try
        {
            CloseSocket();
        }
        finally
        {
            if (acquired)
            {
                _gate.Release();
            }
        }
    }

    private void MarkBroken(string reason)
    {
        // Makes sure ConnectionLost fires only once per connection even if several faults follow.
        if (_broken)
        {
            return;
        }

        _broken = true;
        AppLog.Warn("Yayın motoru bağlantısı koptu: " + reason);
        CloseSocket();

        try
        {
            // Handler exceptions are logged so they cannot replace the original socket error
            // thrown to the caller.
            ConnectionLost?.Invoke(reason);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "ConnectionLost olay işleyicisi hata verdi.");
        }
    }

    private void CloseSocket()
    {
        try { _stream?.Dispose(); } catch { }
        try
        {
            _client?.Close();
            _client?.Dispose();
        }
        catch { }

        _stream = null;
        _client = null;
        _reader = null;
    }

    public void Dispose()
    {
        Disconnect();
    }
}
