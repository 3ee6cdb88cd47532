using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using static LanviTec.App.Core.Playout.RedundancyAction;

namespace LanviTec.Tests.Playout;

public class YayinTestleri
{
    /// <summary>
    /// Main-side status with defaults matching the local arguments used below: index 2, path
    /// D:\m\a.mp4, 30 s elapsed, not paused, not on filler. Each case overrides one field.
    /// </summary>
    static RedundancyStatus Ana(int sira = 2, string? yol = "D:\\m\\a.mp4", double gecen = 30, bool dur = false, bool dolgu = false) =>
        new(7, sira, yol, 1.5, gecen, dur, dolgu, true, false);

    [Theory]
    [InlineData(true, false, false, Filler)]           // anada dolgu: yerel çalsa da dolgu
    [InlineData(true, true, false, None)]              // ikisinde de dolgu
    [InlineData(false, false, true, Play)]             // başka öğe çalıyor
    [InlineData(false, false, false, None)]            // aynı öğe, kayma küçük
    [InlineData(false, true, false, Play)]             // yerelde dolgu, anada öğe
    public void Yedek_ana_duruma_uyar(bool anaDolgu, bool yerelDolgu, bool baskaOge, RedundancyAction beklenen) =>
        Assert.Equal(beklenen, Redundancy.Decide(Ana(dolgu: anaDolgu), true, yerelDolgu, false,
            baskaOge ? 3 : 2, "d:/M/A.mp4 ", 1.5, 30.05, 0.5, 100));

    [Fact]
    public void Yedek_durdurur_duraklatir_ve_kaymayi_yalniz_20_snde_bir_duzeltir()
    {
        // Index -1 on the main side stops the backup. A blank main path with the backup idle
        // (index -1, no path) needs no action.
        Assert.Equal(Stop, Redundancy.Decide(Ana(sira: -1), true, false, false, 2, "x", 0, 0, 0.5, 100));
        Assert.Equal(None, Redundancy.Decide(Ana(yol: " "), false, false, false, -1, null, 0, 0, 0.5, 100));
        // A paused main pauses the backup, and a paused backup (fourth argument) resumes while the
        // main runs.
        Assert.Equal(Pause, Redundancy.Decide(Ana(dur: true), true, false, false, 2, "D:\\m\\a.mp4", 1.5, 30, 0.5, 100));
        Assert.Equal(Resume, Redundancy.Decide(Ana(), true, false, true, 2, "D:\\m\\a.mp4", 1.5, 30, 0.5, 100));
        // A 1 s drift resyncs only once the last argument reaches 20. At 19.9 nothing happens, so
        // corrections come at most once per 20 s.
        Assert.Equal(Resync, Redundancy.Decide(Ana(), true, false, false, 2, "D:\\m\\a.mp4", 1.5, 31, 0.5, 20));
        Assert.Equal(None, Redundancy.Decide(Ana(), true, false, false, 2, "D:\\m\\a.mp4", 1.5, 31, 0.5, 19.9));
        // Same index and path, but 1.52 against the main's 1.5 is enough to replay the item.
        Assert.Equal(Play, Redundancy.Decide(Ana(), true, false, false, 2, "D:\\m\\a.mp4", 1.52, 30, 0.5, 100));
    }

    [Fact]
    public void Esleme_anahtari_ve_kimlik_kaniti()
    {
        var anahtar = Redundancy.NewPairingKey();
        // Four groups of five, from an alphabet without I, O, 0 and 1.
        Assert.Matches(new Regex("^[A-HJ-NP-Z2-9]{5}(-[A-HJ-NP-Z2-9]{5}){3}$"), anahtar);
        var nonce = Redundancy.NewNonce();
        var kanit = Redundancy.Proof(anahtar, "ana", nonce);
        // The key is trimmed and compared case-insensitively. The proof is bound to both the role
        // name and the nonce, and a null proof fails.
        Assert.True(Redundancy.ProofOk(" " + anahtar.ToLowerInvariant(), "ana", nonce, kanit));
        Assert.False(Redundancy.ProofOk(anahtar, "yedek", nonce, kanit));
        Assert.False(Redundancy.ProofOk(anahtar, "ana", Redundancy.NewNonce(), kanit));
        Assert.False(Redundancy.ProofOk(anahtar, "ana", nonce, null));
        // Usability counts key characters rather than enforcing the full pattern: nine fail, while
        // ten followed by a trailing dash pass.
        Assert.False(Redundancy.KeyUsable("ABCDE-FGHJ"));
        Assert.True(Redundancy.KeyUsable("ABCDE-FGHJK-"));
    }

    [Fact]
    public void Durum_iletisi_gidip_gelir_yanlis_turlu_alan_iletiyi_reddeder()
    {
        var s = Ana(gecen: 12.34567);
        // Elapsed survives the round trip rounded to three decimals: 12.34567 becomes 12.346.
        var geri = Redundancy.ParseStatus(JsonNode.Parse(Redundancy.StatusJson(s).ToJsonString())!.AsObject());
        Assert.Equal(s with { Elapsed = 12.346 }, geri);
        // One field of the wrong JSON type rejects the whole message. Missing fields take
        // defaults, with index -1.
        Assert.Null(Redundancy.ParseStatus(new JsonObject { ["sira"] = "iki" }));
        Assert.Equal(new RedundancyStatus(0, -1, null, 0, 0, false, false, false, false), Redundancy.ParseStatus(new JsonObject()));
    }

    [Fact]
    public void Akis_imzasi_dakikaya_ve_saniyeye_yuvarlar_sira_ve_alan_sinirlari_sayilir()
    {
        var t = new DateTime(2025, 3, 10, 20, 15, 5);
        string I(params (string, DateTime?, double, string)[] x) => ScheduleSignature.Compute(x);
        var temel = I(("1", t, 10.4, "ab"), ("2", null, 5, "c"));
        Assert.Equal(64, temel.Length);
        // Start times compare per minute (05 s and 55 s past the same minute match) and durations
        // per second (10.4 vs 10.0, 5 vs 5.2).
        Assert.Equal(temel, I(("1", t.AddSeconds(50), 10.0, "ab"), ("2", null, 5.2, "c")));
        // Item order matters, and field boundaries are kept: "ab"+"c" differs from "a"+"bc".
        Assert.NotEqual(temel, I(("2", null, 5, "c"), ("1", t, 10.4, "ab")));
        Assert.NotEqual(temel, I(("1", t, 10.4, "a"), ("2", null, 5, "bc")));
        Assert.NotEqual(temel, I(("1", t.AddMinutes(1), 10.4, "ab"), ("2", null, 5, "c")));
    }

    [Fact]
    public void Ayarlanabilir_katmanlar_sabit_katmanlarla_ve_birbiriyle_cakismaz()
    {
        // The invalid value is reported first. The shared-layer report comes last and names both
        // keys and the layer.
        var hatalar = EngineLayers.ValidateConfigurableLayers(new Dictionary<string, int>
        { ["A"] = 10, ["B"] = 80, ["C"] = 600, ["D"] = 600, ["E"] = 150, ["F"] = 595, ["G"] = 11 });
        Assert.Equal(4, hatalar.Count);
        Assert.StartsWith("A: 10 geçersiz", hatalar[0]);
        Assert.Contains("canlı logo", hatalar[1]);
        Assert.Contains("kullanıcı KJ aralığında", hatalar[2]);
        Assert.Equal("C ve D aynı katmanı (600) kullanıyor.", hatalar[3]);
    }

    [Fact]
    public void Ses_yonlendirme_komutlari()
    {
        // Pairs are trimmed. Channels 0 and 17 are rejected.
        Assert.True(AudioRouting.TryParseMap(" 3 : 4 ", out var l, out var r) && (l, r) == (3, 4));
        Assert.False(AudioRouting.TryParseMap("0:1", out _, out _));
        Assert.False(AudioRouting.TryParseMap("17:1", out _, out _));
        // An out-of-range stream (64) is left out of the filter. With no valid part at all, the
        // result is null.
        Assert.Equal("selvabex_audio_stream=1,selvabex_audio_map=1:2", AudioRouting.FilterSpec(1, "1:2"));
        Assert.Equal("selvabex_audio_map=5:5", AudioRouting.FilterSpec(64, "5:5"));
        Assert.Null(AudioRouting.FilterSpec(-1, "x"));
        // An empty source type gets the AF argument with a leading space. NDI sources get none.
        Assert.Equal(" AF \"selvabex_audio_stream=0\"", AudioRouting.CommandArgs(new PlaylistItem { SourceType = "", AudioStream = 0 }));
        Assert.Equal("", AudioRouting.CommandArgs(new PlaylistItem { SourceType = "ndi", AudioStream = 0 }));

        // Out-of-range settings are clamped in the generated commands, e.g. the -30 dB limiter
        // ceiling comes out as -20.0.
        var s = new AudioLoudnessSettings { LimiterCeilingDb = -30, DuckDepthDb = -50, DuckThresholdDb = -45, DuckReleaseMs = 10 };
        Assert.Equal("MIXER 1 LIMITER -20.0 200", AudioRouting.LimiterCommand(s));
        Assert.Equal("MIXER 1 DUCK 70 -40.0 -45.0 40 50", AudioRouting.DuckCommand(s, true));
        Assert.Equal("MIXER 1 DUCK OFF", AudioRouting.DuckCommand(s, false));
        // The device name is trimmed and gain 25 is capped at 20.0 dB. A name containing a quote
        // is refused rather than embedded.
        Assert.Equal("PLAY 1-70 \"dshow://audio=Mik (USB)#selvabex?audio_buffer_size=50\" AF \"volume=20.0dB\"", AudioRouting.AnnouncerPlayCommand(" Mik (USB) ", 25));
        Assert.Null(AudioRouting.AnnouncerPlayCommand("Mik\" x", 0));
    }

    [Fact]
    public void Ffprobe_ve_dshow_ciktilarindan_ses_izleri_ve_cihazlar_okunur()
    {
        // A fractional channel count reads as 0, and language "und" is left out of the
        // description.
        var izler = AudioRouting.ParseFfprobeStreams("""
            {"streams":[{"codec_type":"video"},{"codec_type":"audio","codec_name":"aac","channels":2,"channel_layout":"stereo","tags":{"language":"tur"}},
            {"codec_type":"audio","codec_name":"pcm_s24le","channels":2.5,"tags":{"language":"und","title":"Orijinal"}}]}
            """);
        Assert.Equal(["İz 1: AAC (stereo, 2 kanal) [tur]", "İz 2: PCM_S24LE (0 kanal) \"Orijinal\""], izler.Select(i => i.Describe()));
        Assert.Empty(AudioRouting.ParseFfprobeStreams("{bozuk"));
        // Only audio devices are kept, in first-seen order, with duplicates dropped.
        Assert.Equal(["Mikrofon (Realtek)", "Line 1"], AudioRouting.ParseDshowAudioDevices(
            "[dshow] \"Kamera\" (video)\n[dshow] \"Mikrofon (Realtek)\" (audio)\n[dshow] \"Line 1\" (audio, video)\n[dshow] \"Line 1\" (audio)"));
        // The empty choice comes first, then stereo pairs, then each channel alone. With 5
        // channels, channel 5 has no pair.
        Assert.Equal(["", "1:2", "3:4", "1:1", "2:2", "3:3", "4:4", "5:5"], AudioRouting.MapChoices(5).Select(c => c.Value));
    }
}
