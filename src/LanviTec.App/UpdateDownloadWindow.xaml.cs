/*
 * Dialog that downloads an update as soon as it is shown, reports progress, and ends as completed,
 * failed or cancelled. Five flags coordinate the async download with the close paths:
 * _downloadStarted, _downloadCompleted, _downloadFailed, _allowClose and _isClosed. The single
 * CancellationTokenSource is shared by the download call, the Cancel button and the closing
 * prompt. The buttons record a SelectedAction for the caller and close the window. _allowClose
 * tells Window_Closing when a close was already decided, so the user is not asked again.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class UpdateDownloadWindow : Window
{
    private readonly UpdateService _updateService;
    /// <summary>
    /// Disposed in OnClosed when no download is running at close time, otherwise in
    /// StartDownloadAsync's finally once the window has closed.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    private bool _downloadFailed;
    private bool _downloadStarted;
    private bool _downloadCompleted;
    /// <summary>
    /// Set before every programmatic close so Window_Closing lets it through without asking.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set in OnClosed and checked after the await and in queued progress callbacks, so nothing
    /// touches the UI after the window has closed.
    /// </summary>
    private bool _isClosed;

    public UpdateDownloadWindowAction SelectedAction { get; private set; }

    public UpdateDownloadWindow(UpdateService updateService, string version)
    {
        InitializeComponent();
        WindowTheme.Apply(this);

        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));

        VersionText.Text = string.IsNullOrWhiteSpace(version)
            ? "Yeni sürüm"
            : "Sürüm " + version;

        // The download starts on Loaded instead of in the constructor, so it begins only once the
        // window is loaded.
        Loaded += UpdateDownloadWindow_Loaded;
    }

    private async void UpdateDownloadWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Guards against a second Loaded event starting another download.
        if (_downloadStarted)
        {
            return;
        }

        _downloadStarted = true;
        await StartDownloadAsync();
    }

    private async Task StartDownloadAsync()
    {
        SetDownloadingState();

        UpdateDownloadResult downloadResult;

        try
        {
            // Progress is marshaled to the UI thread with BeginInvoke. _isClosed is checked when
            // each queued update runs, because it may run after the window has closed.
            downloadResult = await _updateService.DownloadUpdateAsync(
                progress => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_isClosed)
                    {
                        UpdateProgress(progress);
                    }
                })),
                _cancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            // Errors that arrive after the window closed are dropped, since there is no UI left to
            // show them on.
            if (_isClosed)
            {
                return;
            }

            ShowDownloadError(ex.Message);
            return;
        }
        finally
        {
            // When the window closed mid-download, OnClosed skipped disposal, so the token source
            // is released here.
            if (_isClosed)
            {
                _cancellationTokenSource.Dispose();
            }
        }

        if (_isClosed)
        {
            return;
        }

        // A cancel from the button ends here. _allowClose is set before DialogResult closes the
        // window, so no prompt appears.
        if (downloadResult.WasCancelled)
        {
            SelectedAction = UpdateDownloadWindowAction.Cancelled;
            _allowClose = true;
            DialogResult = false;
            return;
        }

        if (!downloadResult.Success)
        {
            ShowDownloadError(downloadResult.ErrorMessage ?? "Güncelleme indirilemedi.");
            return;
        }

        _downloadCompleted = true;
        ShowCompletedState(downloadResult.Version);
    }

    private void SetDownloadingState()
    {
        HeaderText.Text = "Güncelleme İndiriliyor";
        StatusText.Text = "Güncelleme paketi indiriliyor ve hazırlanıyor...";
        DetailText.Text = "Delta paket kullanılabiliyorsa yalnızca değişen dosyalar indirilecektir.";

        DownloadProgressBar.Value = 0;
        ProgressText.Text = "%0";

        CompletedPanel.Visibility = Visibility.Collapsed;

        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        LaterButton.Visibility = Visibility.Collapsed;
        InstallNowButton.Visibility = Visibility.Collapsed;
    }

    private void UpdateProgress(int progress)
    {
        // Clamped to 0–100, so 130 shows as 100 and -5 as 0. Status bands are 0–19, 20–79, 80–99
        // and 100; for example, 45 picks the "dosyalar alınıyor" text.
        progress = Math.Max(0, Math.Min(100, progress));

        DownloadProgressBar.Value = progress;
        ProgressText.Text = $"%{progress}";

        if (progress < 20)
        {
            StatusText.Text = "Güncelleme paketi indiriliyor...";
        }
        else if (progress < 80)
        {
            StatusText.Text = "Güncelleme dosyaları alınıyor...";
        }
        else if (progress < 100)
        {
            StatusText.Text = "Güncelleme doğrulanıyor ve hazırlanıyor...";
        }
        else
        {
            StatusText.Text = "Güncelleme kuruluma hazırlanıyor...";
        }
    }

    private void ShowCompletedState(string version)
    {
        HeaderText.Text = "Güncelleme Hazır";

        // Uses the version reported by the download result, which replaces the one passed to the
        // constructor.
        VersionText.Text = string.IsNullOrWhiteSpace(version)
            ? "Yeni sürüm"
            : "Sürüm " + version;

        StatusText.Text = "Güncelleme başarıyla indirildi.";
        DetailText.Text = "Şimdi kurabilir veya daha sonra Ayarlar > Güncelleme bölümünden kurabilirsiniz. Yayını kesmemek için güncelleme kendiliğinden kurulmaz.";

        DownloadProgressBar.Value = 100;
        ProgressText.Text = "%100";

        CompletedPanel.Visibility = Visibility.Visible;

        CancelButton.Visibility = Visibility.Collapsed;
        LaterButton.Visibility = Visibility.Visible;
        InstallNowButton.Visibility = Visibility.Visible;
    }

    private void ShowDownloadError(string message)
    {
        // Makes the Cancel button, now labelled "Kapat", close the window instead of cancelling.
        _downloadFailed = true;

        HeaderText.Text = "Güncelleme Hatası";
        StatusText.Text = "Güncelleme indirilemedi.";

        DetailText.Text = message;

        CompletedPanel.Visibility = Visibility.Collapsed;

        CancelButton.Content = "Kapat";
        CancelButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Visible;

        LaterButton.Visibility = Visibility.Collapsed;
        InstallNowButton.Visibility = Visibility.Collapsed;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: after a failure the button closes the window, after completion it
        // does nothing, and a second press while cancelling does nothing.
        if (_downloadFailed)
        {
            SelectedAction = UpdateDownloadWindowAction.None;
            _allowClose = true;
            Close();
            return;
        }

        if (_downloadCompleted)
        {
            return;
        }

        if (_cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        CancelButton.IsEnabled = false;
        CancelButton.Content = "İptal ediliyor...";
        StatusText.Text = "İndirme iptal ediliyor...";
        // Only requests cancellation. The window closes later, when StartDownloadAsync gets a
        // WasCancelled result.
        _cancellationTokenSource.Cancel();
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = UpdateDownloadWindowAction.InstallLater;
        _allowClose = true;
        // Both Later and Install Now return true; the caller tells them apart by SelectedAction.
        DialogResult = true;
    }

    private void InstallNowButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = UpdateDownloadWindowAction.InstallNow;
        _allowClose = true;
        DialogResult = true;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // Asks only while a download is actively running; declining sets e.Cancel and keeps the
        // window open.
        if (_downloadStarted && !_downloadCompleted && !_downloadFailed && !_cancellationTokenSource.IsCancellationRequested)
        {
            var result = AppMessageBox.Show(
                "Güncelleme indirmesi devam ediyor.\n\n" +
                "İndirmeyi iptal edip pencereyi kapatmak istiyor musunuz?",
                "Güncelleme İndiriliyor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // Cancels and lets the close go ahead. StartDownloadAsync then sees _isClosed and
            // returns without touching the UI.
            _cancellationTokenSource.Cancel();

            SelectedAction = UpdateDownloadWindowAction.Cancelled;
            _allowClose = true;
            return;
        }

        _allowClose = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before disposal so the pending continuation and callbacks see the window as closed.
        _isClosed = true;

        // Disposes here only when no download is in flight; a running download disposes the token
        // source in its own finally.
        if (!_downloadStarted || _downloadCompleted || _downloadFailed)
        {
            _cancellationTokenSource.Dispose();
        }

        base.OnClosed(e);
    }
}
