/*
 * Update prompt dialog that shows the current and new version with release notes turned into plain
 * text. Each button stores its choice in SelectedAction and closes the dialog through
 * DialogResult, which is true only for Download.
 */
using System;
using System.Windows;
using LanviTec.App.Core.Dil;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class UpdateAvailableWindow : Window
{
    /// <summary>
    /// Read by the caller after ShowDialog, because RemindLater and SkipVersion both yield
    /// DialogResult false.
    /// </summary>
    public UpdateAvailableAction SelectedAction { get; private set; }

    public UpdateAvailableWindow(string currentVersion, string newVersion, string releaseNotes)
    {
        InitializeComponent();
        WindowTheme.Apply(this);

        // A blank version shows as "-".
        CurrentVersionText.Text = string.IsNullOrWhiteSpace(currentVersion)
            ? "-"
            : currentVersion;

        NewVersionText.Text = string.IsNullOrWhiteSpace(newVersion)
            ? "-"
            : newVersion;

        ReleaseNotesText.Text = FormatReleaseNotes(releaseNotes);
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = UpdateAvailableAction.Download;
        DialogResult = true;
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = UpdateAvailableAction.RemindLater;
        DialogResult = false;
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = UpdateAvailableAction.SkipVersion;
        DialogResult = false;
    }

    private static string FormatReleaseNotes(string markdown)
    {
        // The notes go through SurumNotlari.Sec with Ceviri.Aktif first; a blank result from it
        // yields the fallback text below.
        markdown = SurumNotlari.Sec(markdown, Ceviri.Aktif);

        if (string.IsNullOrWhiteSpace(markdown))
        {
            return "Bu sürüm için sürüm notu bulunmuyor.";
        }

        // CRLF and lone CR both become LF, so one split on '\n' works for any line ending.
        var lines = markdown
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();

            // Only these exact prefixes change. "## Yenilikler" becomes "Yenilikler" and "- fix"
            // becomes "• fix", but "#### x" is left as it is.
            if (line.StartsWith("### "))
            {
                line = line[4..];
            }
            else if (line.StartsWith("## "))
            {
                line = line[3..];
            }
            else if (line.StartsWith("# "))
            {
                line = line[2..];
            }
            else if (line.StartsWith("- "))
            {
                line = "• " + line[2..];
            }

            lines[i] = line;
        }

        // Rejoins the lines with the platform newline; Trim drops blank lines at the start and
        // end.
        return string.Join(Environment.NewLine, lines).Trim();
    }
}
