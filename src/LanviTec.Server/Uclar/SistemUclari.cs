using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Remote;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Medya;

namespace LanviTec.Server.Uclar;

public static class SistemUclari
{
    public static void ServisleriEkle(IServiceCollection s)
        => s.AddSingleton<SistemOlcer>();

    public static void Esle(WebApplication app)
    {
        // Kaynak kullanımı: CPU (anlık + çekirdek), bellek, süreç grubu başına CPU/RAM (motor, stüdyo,
        // veritabanı, web), disk (veri kökü + medya köklerinin sürücüleri) ve yayın durumu özeti.
        app.MapGet("/api/sistem/saglik", async (SistemOlcer olcer, SunucuAyarlari ayar, MedyaVeritabani db,
            YayinDurumOnbellegi durum, CancellationToken t) =>
        {
            var medyaKokleri = new List<string>();
            // A database failure only means no media drives are labelled. The endpoint still
            // answers.
            try { medyaKokleri = await db.MedyaKokleriAsync(); } catch { }

            JsonNode? yayin = null;
            try
            {
                var yanit = await durum.DurumAsync(t);
                // A missing or failed playout status leaves yayinVar false, and the flags fall
                // back to false.
                if (yanit.Ok) yayin = yanit.Veri;
            }
            catch { }

            var cpu = olcer.Cpu();
            var (toplam, bos) = SistemOlcer.Bellek();

            return Results.Json(new
            {
                makineAdi = Environment.MachineName,
                zaman = Environment.TickCount64 / 1000,
                cpu = cpu.yuzde,
                cekirdek = cpu.cekirdek,
                bellek = new { toplam, kullanilan = toplam - bos },
                surecler = olcer.Surecler(),
                diskler = SistemOlcer.Diskler(ayar.VeriKoku, medyaKokleri),
                yayinVar = yayin != null,
                motorBagli = yayin?["engineBagli"]?.GetValue<bool>() ?? false,
                toparlaniyor = yayin?["yenidenBaglaniyor"]?.GetValue<bool>() ?? false,
                uyarilar = (yayin?["uyarilar"] as JsonArray)?.Select(x => x?.ToString() ?? "").Take(10).ToList()
                    ?? new List<string>()
            });
        }).Yetki("yonetici");
    }
}

public sealed class SistemOlcer
{
    private readonly object _kilit = new();
    private Timer? _zamanlayici;
    private DateTime _sonIstek;

    // Sistem geneli CPU: GetSystemTimes (Linux'ta /proc/stat) farkıyla yüzde
    private (ulong idle, ulong toplam)? _oncekiSistem; // önceki (idle, toplam)
    private DateTime _oncekiZaman;

    // Süreç CPU süresi farkıyla grup başına kullanım
    private readonly Dictionary<string, TimeSpan> _oncekiSurec = new();

    private double _cpu = -1;               // sistem geneli (0-100); henüz ölçülmediyse -1
    private List<object> _surecler = new(); // grup başına CPU/RAM

    /// <summary>CPU yüzdesi (anlık) ve çekirdek sayısı. İlk çağrıda ölçüm başlatılır; bir sonraki sorguda anlamlı olur.</summary>
    public (double yuzde, int cekirdek) Cpu()
    {
        Uyandir();
        lock (_kilit) return (Math.Round(_cpu, 1), Environment.ProcessorCount);
    }

    public List<object> Surecler()
    {
        Uyandir();
        lock (_kilit) return _surecler;
    }

    private void Uyandir()
    {
        lock (_kilit)
        {
            _sonIstek = DateTime.UtcNow;
            if (_zamanlayici != null) return;
            // The lock can be taken again on the same thread, so sampling right away here is
            // allowed. This gives the baselines that the timer's first tick, 2 s later, compares
            // against.
            Ornekle();
            _zamanlayici = new Timer(_ => Ornekle(), null, 2000, 2000);
        }
    }

    private void Ornekle()
    {
        lock (_kilit)
        {
            // 10 dk'dır sorgu yoksa işlemci boşuna meşgul edilmesin.
            if (DateTime.UtcNow - _sonIstek > TimeSpan.FromMinutes(10))
            {
                _zamanlayici?.Dispose();
                _zamanlayici = null;
                _oncekiSistem = null;
                _oncekiSurec.Clear();
                _cpu = -1;
                return;
            }

            var simdi = DateTime.UtcNow;
            double ritimSn = (simdi - _oncekiZaman).TotalSeconds;

            // Sistem geneli
            // kernel32 is Windows' own; on Linux the kernel's own counters in /proc/stat give the
            // same two sums; elsewhere the CPU share stays unmeasured (-1).
            ulong i = 0, toplam = 0;
            if (OperatingSystem.IsWindows() && GetSystemTimes(out var idle, out var kernel, out var user))
                // Windows counts idle time inside kernel time, so kernel plus user is the whole
                // elapsed CPU time across all cores. Adding idle again would double-count it.
                (i, toplam) = (Ft(idle), Ft(kernel) + Ft(user)); // kernel toplamı idle'ı da içerir
            else if (OperatingSystem.IsLinux())
            {
                // First line: "cpu  user nice system idle iowait irq softirq steal guest guest_nice"
                // in ticks across all cores. Guest time is already inside user, so the first eight
                // make the whole; idle plus iowait is the idle time.
                var d = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1..9].Select(ulong.Parse).ToArray();
                (i, toplam) = (d[3] + d[4], d.Aggregate((a, b) => a + b));
            }
            if (toplam > 0)
            {
                // The first sample only stores a baseline. The check that the total has grown also
                // skips zero or backward intervals, so there is never a division by zero.
                if (_oncekiSistem is { } onceki && toplam > onceki.toplam)
                {
                    double di = i - onceki.idle, dt = toplam - onceki.toplam;
                    // The busy share is one minus the idle share of the interval. For example, 300
                    // idle ticks out of 1000 total ticks gives 70.0.
                    _cpu = 100.0 * (1.0 - di / dt);
                }
                _oncekiSistem = (i, toplam);
            }

            var surecler = new List<object>();
            // The web server group is taken from this process's own name, so it always matches the
            // running host.
            foreach (var (ad, isimler) in Gruplar.Concat([("Web sunucusu", new[] { Process.GetCurrentProcess().ProcessName })]))
            {
                TimeSpan cpuSure = TimeSpan.Zero; long ram = 0; int sayi = 0;
                foreach (var isim in isimler)
                    foreach (var p in Process.GetProcessesByName(isim))
                    {
                        // A process can exit or deny access between the lookup and the read. Only
                        // processes read in full are counted, and each handle is released either
                        // way.
                        try { cpuSure += p.TotalProcessorTime; ram += p.WorkingSet64; sayi++; } catch { }
                        finally { p.Dispose(); }
                    }

                double? kullanim = null;
                // A usage value needs a previous sample and at least half a second since it, and
                // the CPU time must not have dropped. A drop happens when a process in the group
                // exits or restarts. Otherwise the value stays null.
                if (_oncekiSurec.TryGetValue(ad, out var oncekiCpu) && ritimSn > 0.5 && cpuSure >= oncekiCpu)
                    kullanim = Math.Round((cpuSure - oncekiCpu).TotalSeconds / ritimSn, 2); // kullanılan çekirdek eşdeğeri
                _oncekiSurec[ad] = cpuSure;

                surecler.Add(new { ad, calisiyor = sayi > 0, sayi, cpu = kullanim, ramBayt = ram });
            }
            _surecler = surecler;
            _oncekiZaman = simdi;
        }
    }

    /// <summary>
    /// Each half goes through uint first, so a negative int never sign-extends into the high 32
    /// bits of the 64-bit tick count.
    /// </summary>
    private static ulong Ft(FILETIME f) => ((ulong)(uint)f.dwHighDateTime << 32) | (uint)f.dwLowDateTime;

    /// <summary>RAM toplam/boş bayt. Okunamazsa (olağanüstü) 0.</summary>
    public static (long toplam, long bos) Bellek()
    {
        // The API requires dwLength to hold the struct size before the call.
        if (!OperatingSystem.IsWindows()) { var gc = GC.GetGCMemoryInfo(); return (gc.TotalAvailableMemoryBytes, gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes); }
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // If the call fails, both values are 0, so used memory also reads 0.
        if (!GlobalMemoryStatusEx(ref mem)) return (0, 0);
        return ((long)mem.ullTotalPhys, (long)mem.ullAvailPhys);
    }

    // (ad, isimler): ad = panelde gösterilen; isimler = sürecin çalışma dosya adı (.exe'siz).
    private static readonly (string, string[])[] Gruplar =
    {
        ("selvabex Engine (motor + tarayıcı)", ["SelvabexEngine"]),
        ("lanviTec", ["LanviTec.App", "SelvabexStudio"]),
        ("Veritabanı (MariaDB)", ["mysqld", "mariadbd"])
    };

    /// <summary>Yolun kök bölümünü büyük harfle döndürür (ör. S:\Medya → "S:\");
    /// çözülemezse "". Eşleştirme bu ANAHTAR üzerinden yapılır.</summary>
    internal static string Anahtar(string yol)
    {
        try
        {
            return Path.GetPathRoot(Path.GetFullPath(yol))?.ToUpperInvariant() ?? "";
        }
        catch { return ""; }
    }

    public static List<object> Diskler(string veriKoku, IEnumerable<string> medyaKokleri)
    {
        var anahtarlar = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        void bagla(string yol, string etiket)
        {
            var a = Anahtar(yol);
            // An empty key means the path could not be resolved, so it is neither grouped nor
            // reported.
            if (a.Length == 0) return;
            if (!anahtarlar.TryGetValue(a, out var liste)) anahtarlar[a] = liste = [];
            // Several roots on one volume add the same label only once.
            if (!liste.Contains(etiket)) liste.Add(etiket);
        }
        if (!string.IsNullOrWhiteSpace(veriKoku)) bagla(veriKoku, "Veri ve yedekler");
        foreach (var kok in medyaKokleri.Where(x => !string.IsNullOrWhiteSpace(x))) bagla(kok, "Medya");

        var sonuc = new List<object>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready, optical drives and RAM disks are skipped. A drive
                // that fails while being read is also left out, and the rest are still listed.
                if (!d.IsReady || d.DriveType is not (DriveType.Removable or DriveType.Fixed or DriveType.Network)) continue;
                var anahtar = d.Name.ToUpperInvariant();
                // Bu sürücüdeki kökler listeden çıkarılır; kalanlar aşağıda ayrıca denetlenir.
                anahtarlar.Remove(anahtar, out var kullanan);
                // The free share of the drive in percent.
                double bosYuzde = d.TotalSize > 0 ? 100.0 * d.AvailableFreeSpace / d.TotalSize : 0;
                // Drives that hold data or media warn below 50 GiB free, and other drives below 20
                // GiB. For example, 50L << 30 is 53,687,091,200 bytes.
                var eşik = kullanan != null ? 50L : 20L; // veri/medya doluluğu → daha erken uyar
                sonuc.Add(new
                {
                    anahtar,                                  // istemci eşleme anahtarı (ör. F:\)
                    etiket = d.VolumeLabel,                   // görünen Adı (ör. YEDEK, Videolar)
                    tur = d.DriveType == DriveType.Network ? "ag" : d.DriveType == DriveType.Removable ? "cikarilabilir" : "yerel",
                    toplam = d.TotalSize,
                    bos = d.AvailableFreeSpace,
                    kullanildigi = kullanan ?? new List<string>(), // örn. ["Veri ve yedekler","Medya"]; boşsa boş dizi
                    durum = bosYuzde < 5 || d.AvailableFreeSpace < 5L << 30 ? "kritik"
                          : bosYuzde < 10 || d.AvailableFreeSpace < eşik << 30 ? "uyari" : "iyi"
                });
            }
            catch { }
        }

        // Ağ kökü herhangi bir harfe bağlı değil ⇒ AĞ (UNC) kayıtları aynı denetimle gösterilir.
        foreach (var (unc, kullanan) in anahtarlar)
        {
            // Remaining keys are roots such as UNC shares, and they are queried directly. A failed
            // query or a zero size is reported as unreachable and critical.
            if (OperatingSystem.IsWindows() && GetDiskFreeSpaceEx(unc, out var bosAlan, out var toplamAlan, out _) && toplamAlan > 0)
            {
                double bosYuzde = 100.0 * bosAlan / toplamAlan;
                sonuc.Add(new
                {
                    anahtar = unc, etiket = "", tur = "ag",
                    toplam = (long)toplamAlan, bos = (long)bosAlan, kullanildigi = kullanan,
                    durum = bosYuzde < 5 || bosAlan < 5L << 30 ? "kritik" : bosYuzde < 10 || bosAlan < 50L << 30 ? "uyari" : "iyi"
                });
            }
            else
                sonuc.Add(new
                {
                    anahtar = unc, etiket = "", tur = "ulasilamiyor", toplam = 0L, bos = 0L,
                    kullanildigi = kullanan, durum = "kritik"
                });
        }
        return sonuc;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME { public int dwLowDateTime; public int dwHighDateTime; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(string? directory, out ulong freeForCaller, out ulong total, out ulong totalFree);
}
