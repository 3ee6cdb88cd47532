/*
 * Sends commands to the playout process over a named pipe as one JSON line each and waits for the
 * reply line that carries the same Id. GonderAsync lets one caller at a time use the shared reader
 * and writer, connects on demand through BaglanAsync, and on an I/O or disposed-stream error tears
 * the pipe down with Kapat and tries once more. A timeout closes the pipe and gives up without a
 * retry. SonDurumBagli records whether the latest attempt reached the playout.
 */
using System.IO.Pipes;
using System.Text.Json;
using LanviTec.App.Core.Remote;

namespace LanviTec.Server.Altyapi;

/// <summary>
/// Playout ile kalıcı tek bağ. Komutlar sırayla gönderilir; bağ koparsa
/// bir kez yeniden bağlanılıp denenir.
/// </summary>
public sealed class PlayoutKanali : IDisposable
{
    readonly string _kanalAdi;
    NamedPipeClientStream? _boru;
    StreamReader? _okuyucu;
    StreamWriter? _yazici;
    long _sonId;
    /// <summary>
    /// A single slot, so requests and replies on the one shared stream never interleave between
    /// callers.
    /// </summary>
    readonly SemaphoreSlim _sira = new(1, 1);

    public PlayoutKanali(SunucuAyarlari ayarlar)
    {
        _kanalAdi = ayarlar.KanalAdi;
    }

    /// <summary>Son komutta playout'a ulaşılıp ulaşılamadığı.</summary>
    public bool SonDurumBagli { get; private set; }

    public async Task<ControlResponse> GonderAsync(string komut, object? args = null,
        string kullanici = "", string ip = "", TimeSpan? zamanAsimi = null,
        CancellationToken iptal = default)
    {
        // The same span bounds both the wait for the slot and the wait for the reply, plus up to
        // 1500 ms per connect.
        var sure = zamanAsimi ?? TimeSpan.FromSeconds(15);
        // If the slot stays busy past the span, an error is returned and the pipe is not touched.
        if (!await _sira.WaitAsync(sure, iptal))
            return ControlResponse.Hatali(0, "Playout meşgul, komut sıraya alınamadı.");
        try
        {
            // Two passes: the first may hit a pipe that died since the last call, and after Kapat
            // the second reconnects.
            for (int deneme = 0; deneme < 2; deneme++)
            {
                try
                {
                    // A failed connect ends the call at once, with no second pass.
                    if (!await BaglanAsync(iptal))
                    {
                        SonDurumBagli = false;
                        return ControlResponse.Hatali(0, "Playout kapalı ya da kontrol kanalı açık değil.");
                    }

                    // Ids grow across all calls, so a late reply to an earlier timed-out request
                    // can be told apart.
                    long id = Interlocked.Increment(ref _sonId);
                    // If args serializes to something other than a JSON object, such as an array,
                    // the `as` cast leaves Args null.
                    var istek = new ControlRequest
                    {
                        Id = id,
                        Komut = komut,
                        Args = args is null ? null : JsonSerializer.SerializeToNode<object>(args, ControlProtocol.Json) as System.Text.Json.Nodes.JsonObject,
                        Kullanici = kullanici,
                        Ip = ip
                    };

                    await _yazici!.WriteLineAsync(JsonSerializer.Serialize(istek, ControlProtocol.Json));
                    await _yazici.FlushAsync();

                    using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptal);
                    zaman.CancelAfter(sure);
                    while (true)
                    {
                        // The linked token ends this read when the caller cancels or the span
                        // passes.
                        var satir = await _okuyucu!.ReadLineAsync(zaman.Token);
                        // Null means the other end closed the pipe; the IOException leads to Kapat
                        // and the second pass.
                        if (satir is null) throw new IOException("Kanal kapandı.");
                        var cevap = JsonSerializer.Deserialize<ControlResponse>(satir, ControlProtocol.Json);
                        // Replies with another Id are skipped, and reading goes on until the
                        // matching one or the timeout.
                        if (cevap is null || cevap.Id != id) continue;
                        SonDurumBagli = true;
                        return cevap;
                    }
                }
                catch (OperationCanceledException) when (!iptal.IsCancellationRequested)
                {
                    Kapat();
                    return ControlResponse.Hatali(0, "Playout zamanında cevap vermedi.");
                }
                catch (IOException)
                {
                    Kapat();
                }
                catch (ObjectDisposedException)
                {
                    Kapat();
                }
            }
            SonDurumBagli = false;
            return ControlResponse.Hatali(0, "Playout ile bağlantı koptu.");
        }
        finally
        {
            _sira.Release();
        }
    }

    async Task<bool> BaglanAsync(CancellationToken iptal)
    {
        // A pipe that is still connected is reused; otherwise any leftover objects are disposed
        // first.
        if (_boru is { IsConnected: true }) return true;
        Kapat();
        var boru = new NamedPipeClientStream(".", _kanalAdi,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Any failure, including the 1500 ms timeout or cancellation, is reported as false.
            await boru.ConnectAsync(1500, iptal);
        }
        catch (Exception)
        {
            boru.Dispose();
            return false;
        }
        _boru = boru;
        // UTF-8 without a BOM; leaveOpen lets Kapat dispose the pipe on its own.
        _okuyucu = new StreamReader(boru, new System.Text.UTF8Encoding(false), false, 65536, leaveOpen: true);
        _yazici = new StreamWriter(boru, new System.Text.UTF8Encoding(false), 65536, leaveOpen: true)
        { NewLine = "\n" };
        return true;
    }

    void Kapat()
    {
        // Each dispose is guarded so one failure doesn't skip the rest, and the nulled fields make
        // BaglanAsync reconnect.
        try { _okuyucu?.Dispose(); } catch { }
        try { _yazici?.Dispose(); } catch { }
        try { _boru?.Dispose(); } catch { }
        _okuyucu = null;
        _yazici = null;
        _boru = null;
    }

    public void Dispose() => Kapat();
}
