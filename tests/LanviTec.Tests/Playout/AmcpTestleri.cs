/*
 * Tests the AMCP reply reader, the command helpers and EngineClient. ParcaliAkis hands out one
 * chunk per Read, so a reply can be split at any byte. The client test runs a loopback listener
 * that plays the engine's side of the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanviTec.App.Core.Engine;
using LanviTec.App.Services;

namespace LanviTec.Tests.Playout;

public class AmcpTestleri
{
    /// <summary>Her okumada sıradaki parçayı veren akış; parçalar bitince bağlantı kapanmış sayılır.</summary>
    sealed class ParcaliAkis(params byte[][] parcalar) : Stream
    {
        readonly Queue<byte[]> _kuyruk = new(parcalar);
        /// <summary>
        /// Each call returns a whole chunk, so every chunk must fit the caller's buffer from offset
        /// o. An empty queue returns 0, which a reader takes as end of stream.
        /// </summary>
        public override int Read(byte[] b, int o, int n)
        {
            if (_kuyruk.Count == 0) return 0;
            var p = _kuyruk.Dequeue();
            p.CopyTo(b, o);
            return p.Length;
        }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => 0; public override long Position { get; set; }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => 0; public override void SetLength(long v) { }
        public override void Write(byte[] b, int o, int n) { }
    }

    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task Yanit_okuyucu_200_201_ve_art_arda_gelen_yanitlari_ayirir()
    {
        // The leading blank line is skipped, and the 200 listing runs to its empty line across the
        // split inside "şarkı.mov". The 201 reply takes exactly one data line. The 202 reply is
        // already buffered, hence HasPendingData; after it the stream ends and the next read
        // throws IOException.
        var okuyucu = new AmcpResponseReader(new ParcaliAkis(
            B("\r\n200 CLS OK\r\nama.mp4\r\nşarkı"), B(".mov\r\n\r\n201 VERSION OK\r\n2.3.0\r\n202 PLAY OK\r\n")));
        Assert.Equal("200 CLS OK\r\nama.mp4\r\nşarkı.mov\r\n", await okuyucu.ReadResponseAsync(default));
        Assert.Equal("201 VERSION OK\r\n2.3.0\r\n", await okuyucu.ReadResponseAsync(default));
        Assert.True(okuyucu.HasPendingData);
        Assert.Equal("202 PLAY OK\r\n", await okuyucu.ReadResponseAsync(default));
        await Assert.ThrowsAsync<IOException>(() => okuyucu.ReadResponseAsync(default));
    }

    [Fact]
    public async Task Bolunmus_UTF8_harfi_bozulmadan_okunur()
    {
        var s = B("404 ğ YOK\r\n");
        // "404 " is 4 bytes and ğ takes 2 in UTF-8, so a cut at byte 5 splits the letter between
        // two reads.
        var okuyucu = new AmcpResponseReader(new ParcaliAkis(s[..5], s[5..]));
        Assert.Equal("404 ğ YOK\r\n", await okuyucu.ReadResponseAsync(default));
        Assert.Equal(0, AmcpResponseReader.ParseStatusCode("OK"));
    }

    [Theory]
    [InlineData("202 PLAY OK", true)]
    [InlineData("  201 INFO OK", true)]
    [InlineData("400 ERROR", false)]
    [InlineData("", false)]
    public void Basari_kodlari(string yanit, bool basarili) => Assert.Equal(basarili, Amcp.IsSuccess(yanit));

    [Fact]
    public void Komut_tek_satira_iner_ve_tirnaklanan_deger_kacirilir()
    {
        // The CR LF pair becomes one space and the next line keeps its leading space, which leaves
        // two spaces before CLEAR. The outer ends are trimmed.
        Assert.Equal("PLAY 1-10 a  CLEAR 1", Amcp.SanitizeCommand(" PLAY 1-10 a\r\n CLEAR 1\n"));
        // Backslashes are doubled, quotes get a backslash, and the trailing CR LF is dropped
        // before the value is wrapped in quotes.
        Assert.Equal("\"C:\\\\m\\\\\\\"x\\\".mp4\"", Amcp.Quote("C:\\m\\\"x\".mp4\r\n"));
    }

    [Fact]
    public void Gunluge_giden_komutta_yayin_anahtari_ve_parolalar_gizlenir()
    {
        var m = Amcp.MaskSecrets("ADD 1 STREAM rtmp://a.rtmp.youtube.com/live2/GIZLI-1 -f flv srt://h:9000?streamid=GIZLI-2&latency=200 \"https://ad:GIZLI-3@h/x\"");
        Assert.DoesNotContain("GIZLI", m);
        // The RTMP key after the app path, both query values (latency included) and the user info
        // of the https address are each replaced by ***.
        Assert.Contains("rtmp://a.rtmp.youtube.com/live2/*** -f flv srt://h:9000?streamid=***&latency=*** \"https://***@h/x\"", m);
    }

    [Fact]
    public async Task Motor_istemcisi_komutu_tek_satir_gonderir_cevapsiz_kalinca_baglantiyi_birakir()
    {
        // Port 0 lets the OS choose a free port. ConnectAsync starts before the accept, so the two
        // sides meet.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        using var motor = new EngineClient();
        var baglan = motor.ConnectAsync("127.0.0.1", port);
        using var karsi = await dinleyici.AcceptTcpClientAsync();
        await baglan;
        var akis = karsi.GetStream();
        var oku = new StreamReader(akis);

        var gonder = motor.SendAsync("PLAY 1-10 \"a.mp4\"\r\nSTOP 1-10");
        Assert.Equal("PLAY 1-10 \"a.mp4\" STOP 1-10", await oku.ReadLineAsync());
        await akis.WriteAsync(B("202 PLAY OK\r\n"));
        Assert.Equal("202 PLAY OK\r\n", await gonder);

        var kopma = new List<string>();
        motor.ConnectionLost += kopma.Add;
        // With no reply within 300 ms, the client drops the connection and raises ConnectionLost
        // once, with the stream key masked. The next send fails at once with
        // InvalidOperationException.
        await Assert.ThrowsAsync<TimeoutException>(() => motor.SendAsync("ADD 1 STREAM rtmp://h/app/GIZLI", TimeSpan.FromMilliseconds(300)));
        Assert.False(motor.IsConnected);
        Assert.DoesNotContain("GIZLI", Assert.Single(kopma));
        await Assert.ThrowsAsync<InvalidOperationException>(() => motor.SendAsync("INFO"));
        dinleyici.Stop();
    }
}
