/*
 * Starts the WPF application in a fixed order: update hook, logging and global exception handlers,
 * interface language, splash screen, a single-instance mutex, any pending backup restore, the
 * first-run dialog, the license check, and only then the main window. The static _acilisOnayi and
 * _cokmeIzni link the license check to the crash-restart registration. The approval granted at
 * startup is signed into the restart command line, so a session relaunched after a crash can skip
 * the license prompt. A six-hourly timer renews the license and withdraws that permission when
 * renewal is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LanviTec.App.Core.Backup;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Lisanslama;
using LanviTec.App.Core.Notifications;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Core.Ui;
using LanviTec.App.Helpers;
using LanviTec.App.Views;
using LanviTec.App.Views.Common;
using Selvabex.Arayuz;
using Selvabex.Lisanslama;
using Velopack;
using RuntimeEnvironment = LanviTec.App.Core.Runtime.RuntimeEnvironment;

namespace LanviTec.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the life of the process. The name includes the AMCP port, so copies using
        /// different ports can run side by side, while a second copy on the same port exits.
        /// </summary>
        private Mutex? _singleInstanceMutex;

        /// <summary>
        /// Çökme sonrası kendi kendine açılan oturumlar bu argümanı alır.
        /// </summary>
        private const string CokmeArgumani = "--cokme-sonrasi";

        /// <summary>
        /// Read once, when the type is initialised. It is true when the process was started with
        /// the flag that RegisterForCrashRestart puts on the restart command line.
        /// </summary>
        private static readonly bool CokmeSonrasi = Environment.GetCommandLineArgs().Contains(CokmeArgumani);

        /// <summary>Yeniden başlatma kaydına aktarılan açılış onayı ("lisans" veya "deneme").</summary>
        private static string _acilisOnayi = "deneme";

        /// <summary>Çökme sonrası kendi kendine açılan oturumun lisans sorusunu atlatan geçici, imzalı anlaşma.</summary>
        private static CokmeIzni? _cokmeIzni;

        /// <summary>
        /// RegisterApplicationRestart bayrakları: RESTART_NO_PATCH | RESTART_NO_REBOOT.
        /// </summary>
        private const int RestartNoPatch = 4;
        private const int RestartNoReboot = 8;

        /// <summary>
        /// Returns an HRESULT, where 0 means success; the string becomes the arguments of the
        /// restarted process.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterApplicationRestart(string? commandLineArgs, int flags);

        [DllImport("kernel32.dll")]
        private static extern int UnregisterApplicationRestart();

        /// <summary>
        /// Count and start time of the current one-minute window that
        /// OnDispatcherUnhandledException uses to show only the first error per window.
        /// </summary>
        private int _dispatcherErrorCount;
        private DateTime _dispatcherErrorWindowStart = DateTime.UtcNow;

        public App()
        {
            // Velopack hooku en başta çalışmalı:
            // Kurulum / güncelleme / kaldırma işlemlerini erkenden yakalar.
            // SetAutoApplyOnStartup(false): açılışta bekleyen güncelleme kendiliğinden uygulanmaz.
            VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

            InitializeComponent();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Explicit shutdown keeps the process alive while the splash screen, message boxes,
            // first-run dialog and license window open and close before any main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Logging comes first so every later step, including the handlers registered next, can
            // write to the log.
            AppLog.Initialize(AppPaths.AppLogDirectory);
            AppLog.Info(
                $"lanviTec başlatılıyor. Sürüm {typeof(App).Assembly.GetName().Version}, " +
                $"veri klasörü {AppPaths.ProgramDataRoot}, AMCP portu {RuntimeEnvironment.AmcpPort}" +
                (RuntimeEnvironment.IsTestInstance ? " (TEST ÖRNEĞİ)" : ""));

            RegisterGlobalExceptionHandlers();

            // Kayıtlı dil yoksa ve ilk açılış değilse Türkçe kalıcı yazılır; ilk açılışta işletim sistemi dili geçici kullanılır.
            var kayitliDil = Ceviri.Oku(AppPaths.ProgramDataRoot);
            // The SELVABEX_ILK_ACILIS=1 variable forces the first-run path even when a settings
            // file exists.
            var ilkAcilis = kayitliDil is null && (!File.Exists(AppPaths.SettingsFile) || Environment.GetEnvironmentVariable("SELVABEX_ILK_ACILIS") == "1");
            if (kayitliDil is null && !ilkAcilis)
                try { Ceviri.Kaydet(AppPaths.ProgramDataRoot, "tr"); } catch (Exception dilEx) { AppLog.Warn(dilEx, "Dil kaydedilemedi."); }
            // With kalici false only the strings are loaded, so the first-run dialog can use the
            // system language; the full WPF translation layer is installed after that dialog
            // closes.
            DiliKur(kayitliDil ?? (ilkAcilis ? Ceviri.SistemDili() : "tr"), kalici: !ilkAcilis);
            // The last argument is a delegate, so the current language is read each time it is
            // needed rather than captured once. The version is formatted to three parts, or is
            // empty if the assembly has none.
            UrunKimligi.Aktif = new UrunKimligi("playout", "Playout Studio", "#FA9720", "pack://application:,,,/Assets/Icons/selvabex_playout.ico", typeof(App).Assembly.GetName().Version?.ToString(3) ?? "", () => Ceviri.Aktif);
            try
            {
                // A failing splash screen is only logged; startup continues without it.
                AcilisEkrani.Ac();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Açılış ekranı gösterilemedi.");
            }

            // initiallyOwned is true, but createdNew comes back false when another process already
            // holds the name. The Global prefix makes the name visible across sessions on the
            // machine.
            _singleInstanceMutex = new Mutex(true, $"Global\\LanviTec_{RuntimeEnvironment.AmcpPort}", out var createdNew);
            if (!createdNew)
            {
                AppLog.Warn("Program zaten çalışıyor; ikinci örnek kapatılıyor.");
                AppMessageBox.Show(
                    "lanviTec zaten çalışıyor.\n\nYayının kesilmemesi için ikinci bir kopya açılmadı.",
                    "Program Zaten Açık",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Disposed and nulled so that OnExit, which runs after Shutdown, does not touch a
                // mutex this process never owned.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                AcilisEkrani.Bitir();

                Shutdown();
                return;
            }

            // Bekleyen geri yükleme pencere açılmadan, veritabanı ve yapılandırma
            // eski dosyalara kilitli değilken uygulanır.
            try
            {
                // Runs only after the mutex is taken, so two instances cannot apply a restore at
                // once. A count above zero is reported to the user, and a failure is logged
                // without stopping startup.
                var uygulanan = BackupArchive.ApplyPendingRestore(AppPaths.ProgramDataRoot, m => AppLog.Info(m));
                if (uygulanan > 0)
                {
                    AppMessageBox.Show(
                        "Yedekten geri yükleme tamamlandı: " + uygulanan + " dosya yerine kondu (ayarlar, listeler, KJ'ler, kullanıcılar ...).\n\n" +
                        "Üzerine yazılan dosyaların eski hali veri klasöründeki \"geri-yukleme\" klasörüne alındı.",
                        "Geri Yükleme", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception rex)
            {
                AppLog.Error(rex, "Bekleyen geri yükleme uygulanamadı.");
            }

            // Raises the Startup event only after the mutex and restore steps have passed.
            base.OnStartup(e);

            if (ilkAcilis)
            {
                // Modal. Afterwards the language saved by the dialog, or the system language if
                // none was saved, is loaded again with kalici true so the full translation layer
                // is installed.
                new IlkAcilisWindow().ShowDialog();
                DiliKur(Ceviri.Oku(AppPaths.ProgramDataRoot) ?? Ceviri.SistemDili(), kalici: true);
            }

            // Lisans denetimi ana pencereden önce.
            AcilisEkrani.Adim(5, "lisans_denetimi");
            // A false result ends the process before any main window is created.
            if (!LisansiDenetle())
            {
                AcilisEkrani.Bitir();
                Shutdown();
                return;
            }

            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            Notifier.Initialize(AppPaths.ProgramDataRoot);

            // Runs after the license check so that _acilisOnayi holds the approval decided there,
            // which is signed into the restart arguments.
            RegisterForCrashRestart();

            var window = new MainWindow();
            MainWindow = window;
            AcilisEkrani.AnaPencere(window);
            window.Show();

            // Started after the window is shown, because refusals are reported through that
            // window.
            LisansYenilemeyiBaslat(window);
        }

        /// <summary>Çeviriyi kurar. <paramref name="kalici"/>=false ise yalnız dil yüklenir; WPF çeviri katmanı ve AvalonDock çevirisi kurulmaz.</summary>
        private static void DiliKur(string dil, bool kalici)
        {
            Ceviri.Yukle(dil);
            if (!kalici) return;

            // If the WPF layer throws, "tr" is loaded again so the strings match the logged
            // message.
            try { CeviriWpf.Kur(); }
            catch (Exception ex) { AppLog.Error(ex, "Çeviri katmanı kurulamadı; arayüz Türkçe."); Ceviri.Yukle("tr"); }
            AvalonDockTurkce.Install();
            AppLog.Info("Arayüz dili: " + Ceviri.Aktif);
        }

        /// <summary>
        /// Lisansı denetler; gerekirse lisans penceresini açar. Döner: açılışa devam mı?
        /// </summary>
        private static bool LisansiDenetle()
        {
            // A valid crash permission skips every other step. Otherwise a licensed state is
            // refreshed with a 4-second wait, and any other state gets a 12-second wait. If the
            // state is still not licensed, the license window decides. Any exception falls through
            // to that window.
            try
            {
                // Created here and reused by RegisterForCrashRestart, the renewal timer and
                // DisableCrashRestart. If this line throws, the field stays null and those callers
                // skip it through ?.
                _cokmeIzni = new CokmeIzni(AppPaths.ProgramDataRoot, Lisans.MakineKimligi);
                Lisans.Yukle();
                if (CokmeSonrasi)
                {
                    var bicim = Environment.GetCommandLineArgs();
                    // The secret is the argument right after the crash flag. With no such argument
                    // FirstOrDefault gives null, which Dogrula rejects.
                    var gizli = bicim.SkipWhile(a => a != CokmeArgumani).Skip(1).FirstOrDefault();
                    // Dogrula deletes the file when it succeeds, so one secret opens only one
                    // launch. "lisans" is always accepted, while "deneme" is accepted only while
                    // the trial has not ended.
                    var onay = _cokmeIzni.Dogrula(gizli);
                    // Bitmiş deneme onaylanmaz.
                    if (onay is "lisans" || onay is "deneme" && Lisans.Durum != LisansDurumu.DenemeBitti)
                    {
                        // Keeping the verified approval lets this session register a restart that
                        // signs the same approval again.
                        _acilisOnayi = onay;
                        AppLog.Info("Çökme sonrası açılış: lisans sorulmadı (durum " + Lisans.Durum + ").");
                        return true;
                    }
                    AppLog.Warn("Çökme sonrası açılış izni yok; lisans denetleniyor.");
                }

                if (Lisans.Durum == LisansDurumu.Lisansli)
                {
                    // Task.Run keeps the async call off the UI thread while Wait blocks it. After
                    // 4 seconds startup moves on whether or not the call finished, and the state
                    // is read again.
                    Task.Run(() => Lisans.AcilisAsync()).Wait(TimeSpan.FromSeconds(4));
                    if (Lisans.Durum == LisansDurumu.Lisansli)
                    {
                        _acilisOnayi = "lisans";
                        return true;
                    }
                }
                else
                    Task.Run(() => Lisans.AcilisAsync()).Wait(TimeSpan.FromSeconds(12));

                if (Lisans.Durum == LisansDurumu.Lisansli)
                {
                    _acilisOnayi = "lisans";
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Lisans denetimi tamamlanamadı.");
            }

            AppLog.Info($"Lisans durumu: {Lisans.Durum}, deneme kalan {Lisans.DenemeKalanGun} gün");
            var pencere = new LisansWindow(baslangic: true);
            // Continuing needs both a true dialog result and a trial that has not ended. For
            // example, closing the window with an expired trial returns false and the app shuts
            // down.
            var kabul = pencere.ShowDialog() == true;
            // Otherwise the approval stays at its "deneme" default.
            if (Lisans.Durum == LisansDurumu.Lisansli) _acilisOnayi = "lisans";
            return kabul && Lisans.Durum != LisansDurumu.DenemeBitti;
        }

        /// <summary>Lisansı 6 saatte bir yeniler; bu bilgisayarda geçersiz olursa çökme iznini geri alır ve kullanıcıyı uyarır.</summary>
        private void LisansYenilemeyiBaslat(MainWindow pencere)
        {
            // A dispatcher timer, so Tick runs on the UI thread and can call the window directly.
            // The first tick comes six hours after start.
            var zamanlayici = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromHours(6) };
            // A non-null result is taken as the refusal reason. The crash permission is revoked so
            // a later crash restart asks for the license again, and the reason is shown in the
            // main window. Other failures are only logged.
            zamanlayici.Tick += async (_, _) => { try { var red = await Lisans.YenileAsync(); if (red != null) { _cokmeIzni?.GeriAl(); pencere.ReportBackgroundError("Lisans bu bilgisayarda artık geçerli değil: " + red); } } catch (Exception ex) { AppLog.Warn(ex, "Lisans yenilenemedi."); } };
            zamanlayici.Start();
        }

        /// <summary>
        /// Tek örnek mutex'ini serbest bırakır.
        /// Geri yükleme/yeniden başlatma süreci bekleyebilir.
        /// </summary>
        public void TekOrnekBirak()
        {
            // ReleaseMutex throws when the calling thread does not own the mutex. That error is
            // ignored, the handle is still disposed, and the null field makes OnExit skip it.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Logged and flushed before the mutex is released.
            AppLog.Info($"Program kapandı (çıkış kodu {e.ApplicationExitCode}).");
            AppLog.Shutdown();

            try
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
            }
            _singleInstanceMutex?.Dispose();

            base.OnExit(e);
        }

        private void RegisterGlobalExceptionHandlers()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // The exception is logged and marked observed, so it is treated as handled.
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                AppLog.Error(args.Exception, "Gözlenmeyen görev hatası (yakalandı, program devam ediyor).");
                args.SetObserved();
            };
            // This handler cannot stop termination; it only logs and flushes, since the process
            // may end right after.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    AppLog.Fatal(ex, $"Arka plan iş parçacığında yakalanmamış hata. Sonlanıyor mu: {args.IsTerminating}");
                }
                else
                {
                    AppLog.Error($"Arka plan iş parçacığında bilinmeyen hata: {args.ExceptionObject}");
                }
                AppLog.Shutdown();
            };
        }

        /// <summary>Kurulu sürümde program çökerse Windows yeniden başlatır; komut satırına çökme izninin gizlisi eklenir.
        /// Test kopyasında (RuntimeEnvironment.DataRootOverride) kayıt yapılmaz.</summary>
        private static void RegisterForCrashRestart()
        {
            if (RuntimeEnvironment.DataRootOverride != null)
            {
                AppLog.Info("Test kopyası: çökme sonrası otomatik yeniden başlatma kapalı.");
                return;
            }

            try
            {
                // Baslat writes the signed approval file and rewrites it every minute, keeping it
                // within the 30-minute lifetime that Dogrula checks. When _cokmeIzni is null, only
                // the bare flag is registered, and the relaunch falls back to the normal license
                // check.
                var imza = _cokmeIzni?.Baslat(_acilisOnayi);
                var args = imza is null ? CokmeArgumani : CokmeArgumani + " " + imza;
                var hr = RegisterApplicationRestart(args, RestartNoPatch | RestartNoReboot);
                if (hr == 0)
                    AppLog.Info("Çökme sonrası otomatik yeniden başlatma etkin.");
                else
                    AppLog.Warn($"Çökme sonrası yeniden başlatma kaydedilemedi (HRESULT 0x{hr:X8}).");
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Çökme sonrası yeniden başlatma kaydedilemedi.");
            }
        }

        /// <summary>Program sınırlama kararı verdiğinde (deneme bitti) çağrılır: çökme izni kapatılır ve otomatik yeniden başlatma kaydı silinir.</summary>
        public static void DisableCrashRestart()
        {
            // Kapat stops the refresh timer and deletes the file. Unregistering also drops the
            // Windows restart itself, and any P/Invoke error is ignored.
            _cokmeIzni?.Kapat();
            try { UnregisterApplicationRestart(); } catch { }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppLog.Error(e.Exception, "Arayüz iş parçacığında yakalanmamış hata (program devam ediyor).");
            // Marking the exception handled keeps the application running.
            e.Handled = true;

            // Aynı dakika içindeki art arda gelen hatalarda yalnızca ilk duyuru gösterilir.
            // Aksi halde sık tekrarlanan hatalar ekranı kapatıp açar.
            var now = DateTime.UtcNow;
            // Example: errors at 0 s, 20 s and 59 s after a window starts give counts 1, 2 and 3,
            // so only the first is shown. An error 61 s after the start opens a new window and is
            // shown again.
            if ((now - _dispatcherErrorWindowStart).TotalMinutes >= 1)
            {
                _dispatcherErrorWindowStart = now;
                _dispatcherErrorCount = 0;
            }
            _dispatcherErrorCount++;

            // Errors before the main window exists are only logged.
            if (_dispatcherErrorCount == 1 && MainWindow is MainWindow mw)
            {
                mw.ReportBackgroundError("Beklenmeyen bir hata yakalandı: " + e.Exception.Message);
            }
        }
    }
}
