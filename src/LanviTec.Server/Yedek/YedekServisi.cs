/*
 * Builds and restores full backups: the data root is archived together with a MariaDB dump made by
 * an external dump tool, and a restore stages the files, then pipes the dump into the database
 * client. Settings live in a JSON file under the web folder, read with a backup fallback and
 * rewritten atomically. Status fields in that file are updated after each backup attempt. A
 * one-slot semaphore keeps backup and restore from overlapping, and Calisan shows which one is
 * running. As a hosted service it polls once a minute, asks ZamaniGeldi whether a backup is due,
 * and starts automatic backups, which prune old automatic archives and can copy to an extra folder
 * or FTP.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using LanviTec.App.Core.Backup;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Notifications;
using LanviTec.App.Core.Security;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Medya;
using Microsoft.Extensions.Hosting;

namespace LanviTec.Server.Yedek;

/// <summary>
/// Tam yedek: veritabanı dökümü + veri ağacı zip'inde. Geri yüklemede dosyalar hazırlanır,
/// veritabanı dökümü içe aktarılır. Otomatik yedek periyodik görev —
/// ayarlar web klasöründeki bir dosyada kalıcı.
/// </summary>
public sealed class YedekServisi : BackgroundService
{
    private readonly SunucuAyarlari _ayar;
    private readonly MedyaVeritabani _db;
    private readonly string _ayarDosyasi;
    /// <summary>"yedek" / "geri" — işlem sürerken panel aynı anda başka işlem başlatmaz.</summary>
    public string? Calisan { get; private set; }
    public string VeriKoku => _ayar.VeriKoku;
    /// <summary>
    /// Capacity is one, and both entry points wait on it with a zero timeout, so a second request
    /// fails at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _tekIs = new(1, 1);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public YedekServisi(SunucuAyarlari ayar, MedyaVeritabani db)
    {
        _ayar = ayar;
        _db = db;
        _ayarDosyasi = Path.Combine(ayar.WebKlasoru, "yedek-ayarlari.json");
    }

    public YedekAyarlari Ayarlar()
    {
        try
        {
            // The callback tells ReadAllTextWithBackup whether a candidate text is usable: it must
            // deserialize to a non-null object, and a parse exception counts as unusable.
            var metin = AtomicFile.ReadAllTextWithBackup(_ayarDosyasi, t =>
            { try { return JsonSerializer.Deserialize<YedekAyarlari>(t) != null; } catch { return false; } });
            // When no usable text is found, or anything throws, defaults are returned, so callers
            // never receive null.
            return metin == null ? new YedekAyarlari() : JsonSerializer.Deserialize<YedekAyarlari>(metin) ?? new YedekAyarlari();
        }
        catch { return new YedekAyarlari(); }
    }

    public void AyarlariKaydet(YedekAyarlari yeni, bool parolayiSil = false, bool ftpSifresiniSil = false)
    {
        // Old settings are read first because stored secrets and status fields are carried over
        // from them.
        var eski = Ayarlar();
        // Any unknown period falls back to daily.
        yeni.Periyot = yeni.Periyot is "kapali" or "saatlik" or "gunluk" or "haftalik" or "aylik" ? yeni.Periyot : "gunluk";
        yeni.Saat = Math.Clamp(yeni.Saat, 0, 23);
        yeni.HaftaGunu = Math.Clamp(yeni.HaftaGunu, 1, 7);
        // The day of the month is capped at 28 so the target day exists in every month;
        // ZamaniGeldi builds a date straight from it.
        yeni.AyGunu = Math.Clamp(yeni.AyGunu, 1, 28);
        yeni.Saklanacak = Math.Clamp(yeni.Saklanacak, 1, 365);
        yeni.EkHedef = yeni.EkHedef is "klasor" or "ftp" ? yeni.EkHedef : "yok";
        // An empty incoming password keeps the stored one, which is already protected. A non-empty
        // one is protected before saving, and the flag clears it. The FTP password on the next
        // line follows the same rule.
        yeni.Parola = parolayiSil ? null : string.IsNullOrEmpty(yeni.Parola) ? eski.Parola : SecretProtector.Protect(yeni.Parola);
        yeni.FtpSifre = ftpSifresiniSil ? null : string.IsNullOrEmpty(yeni.FtpSifre) ? eski.FtpSifre : SecretProtector.Protect(yeni.FtpSifre);
        // The status fields belong to DurumYaz, so a settings save never replaces them with values
        // sent by the client.
        yeni.SonYedek = eski.SonYedek;
        yeni.SonDeneme = eski.SonDeneme;
        yeni.SonDurum = eski.SonDurum;
        // Creating the chosen folder here makes a bad path fail when the settings are saved rather
        // than at backup time.
        if (!string.IsNullOrWhiteSpace(yeni.Klasor)) Directory.CreateDirectory(yeni.Klasor);
        AtomicFile.WriteAllText(_ayarDosyasi, JsonSerializer.Serialize(yeni, Json), true);
    }

    private void DurumYaz(string durum, bool basarili)
    {
        // Settings are read again so that only the status fields change and any values saved in
        // the meantime are kept.
        var a = Ayarlar();
        // SonYedek advances only on success, while SonDeneme advances on every attempt; the
        // scheduler compares the two to detect a recent failure.
        if (basarili) a.SonYedek = DateTime.Now;
        a.SonDeneme = DateTime.Now;
        a.SonDurum = durum;
        // A write failure is swallowed so that recording status never hides the backup's own
        // result or exception.
        try { AtomicFile.WriteAllText(_ayarDosyasi, JsonSerializer.Serialize(a, Json), true); } catch { }
    }

    public string Klasor(YedekAyarlari? a = null)
    {
        a ??= Ayarlar();
        // With no folder configured, backups go to a subfolder of the data root; the folder is
        // created on every call, so callers always get an existing directory.
        var k = string.IsNullOrWhiteSpace(a.Klasor) ? Path.Combine(_ayar.VeriKoku, "yedekler") : a.Klasor;
        Directory.CreateDirectory(k);
        return k;
    }

    public List<YedekDosyasi> Liste()
    {
        try
        {
            // Files are sorted newest first by write time, and the automatic flag comes from the
            // "-oto-" infix that YedekAlAsync puts into automatic backup names.
            return new DirectoryInfo(Klasor()).EnumerateFiles("selvabex-yedek-*.zip")
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new YedekDosyasi(f.Name, f.Length, f.LastWriteTime, f.Name.Contains("-oto-"))).ToList();
        }
        catch { return new(); }
    }

    public string? Yol(string ad)
    {
        // Only letters, digits, underscore and hyphen may appear between the fixed prefix and
        // .zip, so a name containing directory separators returns null.
        if (string.IsNullOrWhiteSpace(ad) || !System.Text.RegularExpressions.Regex.IsMatch(ad, @"^selvabex-yedek-[\w\-]+\.zip$")) return null;
        var p = Path.Combine(Klasor(), ad);
        return File.Exists(p) ? p : null;
    }

    // ---------------------------------------------------------------- al

    public async Task<(string dosya, BackupArchive.Manifest bilgi, string? ekSonuc)> YedekAlAsync(string? kullanici, bool otomatik, CancellationToken iptal)
    {
        // WaitAsync(0) returns false immediately when the other operation holds the slot.
        if (!await _tekIs.WaitAsync(0, iptal)) throw new InvalidOperationException("Şu anda başka bir yedekleme / geri yükleme sürüyor; bitince tekrar deneyin.");
        try
        {
            Calisan = "yedek";
            var a = Ayarlar();
            // Automatic runs get the "-oto-" infix, which Liste and both pruning steps rely on;
            // the timestamp has one-second resolution.
            var ad = $"selvabex-yedek-{(otomatik ? "oto-" : "")}{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            var hedef = Path.Combine(Klasor(a), ad);
            // The stored password is unprotected here; an empty result means the archive is
            // written without a password.
            var parola = SecretProtector.Unprotect(a.Parola);
            // VeritabaniDokumuAsync is passed as the dump callback, and CreateAsync supplies the
            // path the dump is written to.
            var bilgi = await BackupArchive.CreateAsync(_ayar.VeriKoku, hedef, new BackupArchive.Options
            {
                IncludeThumbnails = a.KucukResimler,
                Password = string.IsNullOrEmpty(parola) ? null : parola,
                AppVersion = typeof(YedekServisi).Assembly.GetName().Version?.ToString() ?? "",
                CreatedBy = kullanici,
            }, VeritabaniDokumuAsync, iptal);

            // Pruning runs only after automatic backups and counts only automatic files, so manual
            // backups are never deleted.
            if (otomatik) EskileriTemizle(a);

            string? ekSonuc = null;
            // A failed extra copy does not fail the backup: its message becomes ekSonuc.
            // Cancellation still propagates.
            if (a.EkHedef != "yok")
            {
                try { ekSonuc = await EkHedefeGonderAsync(a, hedef, iptal); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { ekSonuc = "Ek kopya gönderilemedi: " + ex.Message; }
            }

            // Size is computed as whole kilobytes, then megabytes, e.g. 5,767,168 bytes gives
            // 5632, then "5.5 MB".
            var durum = $"{bilgi.DosyaSayisi} dosya" + (bilgi.Veritabani ? " + veritabanı" : " (veritabanı YOK)")
                      + $", {new FileInfo(hedef).Length / 1024 / 1024.0:0.0} MB"
                      + (ekSonuc != null ? " — " + ekSonuc : "")
                      + (bilgi.Uyarilar.Count > 0 ? $" — {bilgi.Uyarilar.Count} uyarı" : "");
            DurumYaz(durum, true);
            AppLog.Info($"Yedek alındı: {hedef} ({durum})");
            // A warning is raised when the archive has no database, when the archive reported
            // warnings, or when the extra copy failed, which is recognised by the message prefix
            // set in the catch above.
            var uyarili = !bilgi.Veritabani || bilgi.Uyarilar.Count > 0 || (ekSonuc?.StartsWith("Ek kopya gönderilemedi") ?? false);
            if (otomatik || uyarili)
            {
                // Manual backups notify only when there are warnings; at most the first five
                // warnings are included.
                Notifier.Send("yedek", uyarili ? "Yedek alındı (uyarılarla)" : "Yedek alındı", ad + "\n" + durum + (bilgi.Uyarilar.Count > 0 ? "\n" + string.Join("\n", bilgi.Uyarilar.Take(5)) : ""), "yedek-" + ad);
            }
            return (hedef, bilgi, ekSonuc);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !iptal.IsCancellationRequested)
        {
            DurumYaz("HATA: " + ex.Message, false);
            AppLog.Warn("Yedek alınamadı: " + ex.Message);
            Notifier.Send("yedek", "Yedek ALINAMADI", ex.Message, "yedek-hata");
            throw;
        }
        finally { Calisan = null; _tekIs.Release(); }
    }

    private void EskileriTemizle(YedekAyarlari a)
    {
        // Liste is newest first, so Skip keeps the newest automatic files; with Saklanacak 7 and
        // 10 automatic files, the 3 oldest are deleted. Deletion errors are ignored.
        foreach (var f in Liste().Where(x => x.Otomatik).Skip(a.Saklanacak))
            try { File.Delete(Path.Combine(Klasor(a), f.Ad)); } catch { }
    }

    /// <summary>Yeni yedeği ek hedefe (klasör ya da FTP) gönderir; ek klasörde en yeni otomatik dosyalar kalır.</summary>
    private static async Task<string> EkHedefeGonderAsync(YedekAyarlari a, string dosya, CancellationToken iptal)
    {
        var ad = Path.GetFileName(dosya);
        if (a.EkHedef == "klasor")
        {
            if (string.IsNullOrWhiteSpace(a.EkKlasor)) return "Ek klasör seçilmemiş.";
            Directory.CreateDirectory(a.EkKlasor);
            var hedef = Path.Combine(a.EkKlasor, ad);
            // The copy goes to a ".yaziliyor" name and is then moved over the target, so the final
            // name never holds a partly written file.
            await using (var src = File.OpenRead(dosya)) await using (var dst = File.Create(hedef + ".yaziliyor")) await src.CopyToAsync(dst, iptal);
            File.Move(hedef + ".yaziliyor", hedef, true);
            // The extra folder is pruned to the same count, again only among automatic files.
            foreach (var f in new DirectoryInfo(a.EkKlasor).EnumerateFiles("selvabex-yedek-oto-*.zip")
                         .OrderByDescending(f => f.LastWriteTime).Skip(a.Saklanacak))
                try { f.Delete(); } catch { }
            return "Ek kopya: " + a.EkKlasor;
        }
        if (a.EkHedef == "ftp")
        {
            // When the data-root environment variable is set, the FTP upload is skipped and
            // reported as skipped.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SELVABEX_DATA_ROOT")))
                return "Test kopyası: FTP ek kopyası gönderilmedi.";
            if (string.IsNullOrWhiteSpace(a.FtpAdres)) return "FTP adresi yazılmamış.";
            var adres = a.FtpAdres.Trim();
            if (!adres.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)) adres = "ftp://" + adres;
            var uri = new Uri(adres.TrimEnd('/') + "/" + Uri.EscapeDataString(ad));
            var istek = (FtpWebRequest)WebRequest.Create(uri);
            istek.Method = WebRequestMethods.Ftp.UploadFile;
            istek.EnableSsl = a.FtpSsl;                  // FTPS
            istek.UsePassive = true;
            istek.UseBinary = true;
            // Timeouts are in milliseconds: 60 seconds for the request, 5 minutes for each read or
            // write.
            istek.Timeout = 60000;
            istek.ReadWriteTimeout = 300000;
            if (!string.IsNullOrWhiteSpace(a.FtpKullanici))
                istek.Credentials = new NetworkCredential(a.FtpKullanici, SecretProtector.Unprotect(a.FtpSifre) ?? "");
            await using (var src = File.OpenRead(dosya))
            await using (var dst = await istek.GetRequestStreamAsync()) await src.CopyToAsync(dst, iptal);
            // Getting the response completes the upload and surfaces server errors as exceptions.
            using var cevap = (FtpWebResponse)await istek.GetResponseAsync();
            return "Ek kopya FTP'ye gönderildi (" + uri.Host + ")";
        }
        // Any other target value produces an empty result.
        return "";
    }

    // ------------------------------------------------------------- geri yükle

    public async Task<BackupArchive.RestorePlan> GeriYukleAsync(string zip, string? parola, string? kullanici, CancellationToken iptal)
    {
        if (!await _tekIs.WaitAsync(0, iptal)) throw new InvalidOperationException("Şu anda başka bir yedekleme / geri yükleme sürüyor; bitince tekrar deneyin.");
        try
        {
            Calisan = "geri";
            // Staging prepares the files, and DatabaseDumpPath is set only when the archive
            // contains a dump.
            var plan = BackupArchive.StageRestore(zip, _ayar.VeriKoku, parola);

            if (plan.DatabaseDumpPath != null)
            {
                try
                {
                    // The extracted dump is deleted after the import whether it succeeded or not.
                    await VeritabaniIceAktarAsync(plan.DatabaseDumpPath, iptal);
                }
                finally { try { File.Delete(plan.DatabaseDumpPath); } catch { } }
            }

            AppLog.Info($"Geri yükleme hazırlandı ({kullanici}): {Path.GetFileName(zip)}, {plan.StagedFiles} dosya, veritabanı {(plan.DatabaseDumpPath != null ? "içe aktarıldı" : "yok")}.");
            return plan;
        }
        catch
        {
            // On any failure, including cancellation, the staged restore is discarded so no
            // half-prepared restore is left behind.
            BackupArchive.CancelPendingRestore(_ayar.VeriKoku);
            throw;
        }
        finally { Calisan = null; _tekIs.Release(); }
    }

    // ----------------------------------------------------- mysqldump / mysql

    private static string? MysqlBin()
    {
        // Candidates in order: the runtime folder above or beside the app base, the source-tree
        // runtime folder in up to eight ancestor directories, then PATH entries. The first
        // directory holding a dump tool wins.
        var adaylar = new List<string>();
        var baz = AppContext.BaseDirectory;
        adaylar.Add(Path.Combine(baz, "..", "runtime", "mysql", "bin"));
        adaylar.Add(Path.Combine(baz, "runtime", "mysql", "bin"));
        var d = new DirectoryInfo(baz);
        for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
            adaylar.Add(Path.Combine(d.FullName, "src", "LanviTec.App", "runtime", "mysql", "bin"));
        // Paketle gelen araçlar yoksa PATH'tekiler (Linux'ta uzantısız) kullanılır.
        adaylar.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var a in adaylar)
        {
            try
            {
                // GetFullPath resolves the ".." parts; an invalid entry throws and is skipped.
                var tam = Path.GetFullPath(a);
                if (ProgramBul(tam, "mariadb-dump.exe", "mysqldump.exe") != null) return tam;
            }
            catch { }
        }
        return null;
    }

    /// <summary>bin'deki ilk var olan program; her ad .exe'li ve uzantısız (Linux) denenir.</summary>
    private static string? ProgramBul(string bin, params string[] adlar) =>
        adlar.SelectMany(a => new[] { a, Path.GetFileNameWithoutExtension(a) }).Select(a => Path.Combine(bin, a)).FirstOrDefault(File.Exists);

    /// <summary>
    /// When nothing is found, the exception names the first requested program.
    /// </summary>
    private static string Program(string bin, params string[] adlar) =>
        ProgramBul(bin, adlar) ?? throw new FileNotFoundException("MariaDB programı bulunamadı: " + adlar[0]);

    /// <summary>Veritabanına bir kez bağlanarak etkin portun belirlenmesini sağlar.</summary>
    private async Task PortuOgrenAsync()
    {
        // Failures are ignored; a later dump or import reports its own error.
        try { await _db.CalistirAsync(() => Task.FromResult(0)); } catch { }
    }

    private async Task VeritabaniDokumuAsync(string hedef, CancellationToken iptal)
    {
        // This must run before the arguments read ActiveDbPort.
        await PortuOgrenAsync();
        var bin = MysqlBin() ?? throw new FileNotFoundException("mariadb-dump bulunamadı.");
        // The dump is written straight to the target path through --result-file, and
        // --single-transaction dumps a consistent snapshot while --skip-lock-tables avoids table
        // locks.
        var psi = new ProcessStartInfo(Program(bin, "mariadb-dump.exe", "mysqldump.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[]
        {
            "--host=127.0.0.1", $"--port={App.Core.Runtime.RuntimeEnvironment.ActiveDbPort}", "--user=root",
            "--single-transaction", "--skip-lock-tables", "--default-character-set=utf8mb4",
            "--add-drop-table", "--routines", "--result-file=" + hedef, "selvabex_playout",
        }) psi.ArgumentList.Add(arg);
        await CalistirAsync(psi, null, iptal, "Veritabanı dökümü");
    }

    private async Task VeritabaniIceAktarAsync(string dosya, CancellationToken iptal)
    {
        await PortuOgrenAsync();
        var bin = MysqlBin() ?? throw new FileNotFoundException("MariaDB istemcisi bulunamadı.");
        // The client reads SQL from standard input, so input is redirected as well.
        var psi = new ProcessStartInfo(Program(bin, "mariadb.exe", "mysql.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var arg in new[]
        {
            "--host=127.0.0.1", $"--port={App.Core.Runtime.RuntimeEnvironment.ActiveDbPort}", "--user=root",
            "--default-character-set=utf8mb4", "selvabex_playout",
        }) psi.ArgumentList.Add(arg);
        // The dump file is streamed into the client as its input.
        await CalistirAsync(psi, dosya, iptal, "Veritabanı içe aktarma");
    }

    private static async Task CalistirAsync(ProcessStartInfo psi, string? girdi, CancellationToken iptal, string ad)
    {
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(ad + " başlatılamadı.");
        // Both output streams are read concurrently before any input is written or the exit is
        // awaited, so the child cannot block on a full pipe.
        var hata = p.StandardError.ReadToEndAsync(iptal);
        var cikti = p.StandardOutput.ReadToEndAsync(iptal);
        if (girdi != null)
        {
            await using (var src = File.OpenRead(girdi)) await src.CopyToAsync(p.StandardInput.BaseStream, iptal);
            // Closing input signals the end of the SQL, letting the client finish and exit.
            p.StandardInput.Close();
        }
        using var zamanAsimi = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        // A 20-minute cap is linked to the caller's token; either cancellation kills the whole
        // process tree and rethrows.
        zamanAsimi.CancelAfter(TimeSpan.FromMinutes(20));
        try { await p.WaitForExitAsync(zamanAsimi.Token); }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { } throw; }
        var h = await hata;
        _ = await cikti;
        // A non-zero exit code becomes an exception carrying the trimmed error output.
        if (p.ExitCode != 0) throw new InvalidOperationException($"{ad} başarısız (kod {p.ExitCode}): {h.Trim()}");
    }

    // ------------------------------------------------------------- otomatik

    /// <summary>Hedef an "gereken zaman"a geldi mi? Geciken yedek (kapalıyken) toparlanır.</summary>
    public static bool ZamaniGeldi(YedekAyarlari a, DateTime simdi)
    {
        var son = a.SonYedek;
        switch (a.Periyot)
        {
            case "saatlik":
                // Due 59 minutes after the last success, or at once when none is recorded.
                return son == null || simdi - son.Value >= TimeSpan.FromMinutes(59);
            case "gunluk":
            {
                // Due once today's configured hour has passed and the last success is older than
                // it, so a missed slot runs at the first later check that day; e.g. Saat 3 at
                // 09:00 with yesterday's success is due.
                var hedef = simdi.Date.AddHours(a.Saat);
                return simdi >= hedef && (son == null || son.Value < hedef);
            }
            case "haftalik":
            {
                // (DayOfWeek: Pazar=0 … Cmt=6) → 1=Pzt … 7=Paz
                var g = ((int)simdi.DayOfWeek + 6) % 7 + 1;
                // Days back to the most recent configured weekday; e.g. today 3 with HaftaGunu 1
                // goes back 2 days to Monday.
                var geriGun = (g - a.HaftaGunu + 7) % 7;
                var hedef = simdi.Date.AddDays(-geriGun).AddHours(a.Saat);
                // On the target day before the hour, geriGun is 0 and the target lies ahead, so
                // nothing is due yet.
                return simdi >= hedef && (son == null || son.Value < hedef);
            }
            case "aylik":
            {
                // With AyGunu 15 and Saat 2, on the 10th the target is still ahead, so it moves
                // back to last month's 15th at 02:00. After that step the target is never in the
                // future, so only the last success is compared.
                var hedef = new DateTime(simdi.Year, simdi.Month, Math.Min(a.AyGunu, 28)).AddHours(a.Saat);
                if (simdi < hedef) hedef = hedef.AddMonths(-1);
                return son == null || son.Value < hedef;
            }
            default:
                // "kapali" and any unrecognised period are never due.
                return false;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken iptal)
    {
        // The first check waits 2 minutes after start; cancellation during that wait ends the
        // service.
        try { await Task.Delay(TimeSpan.FromMinutes(2), iptal); } catch { return; }
        while (!iptal.IsCancellationRequested)
        {
            try
            {
                var a = Ayarlar();
                // After a failed attempt (SonDeneme newer than SonYedek), automatic retries wait
                // 30 minutes from that attempt.
                var tekrarDenemeYakin = a.SonDeneme != null && (a.SonYedek == null || a.SonDeneme > a.SonYedek)
                                        && (DateTime.Now - a.SonDeneme) < TimeSpan.FromMinutes(30);
                // Nothing starts while a manual backup or restore is running.
                if (a.Periyot != "kapali" && Calisan == null && !tekrarDenemeYakin && ZamaniGeldi(a, DateTime.Now))
                    await YedekAlAsync("otomatik", true, iptal);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { return; }
            catch (Exception ex) { AppLog.Warn("Otomatik yedek: " + ex.Message); }
            // The schedule is checked once a minute until the host stops.
            try { await Task.Delay(TimeSpan.FromMinutes(1), iptal); } catch { return; }
        }
    }
}
