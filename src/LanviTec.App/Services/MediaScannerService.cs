/*
 * Recursively finds supported video files under a root folder, probes each one, fills in its
 * engine name and category, and inserts or updates it in the database. Records already stored
 * under the root are loaded first and keyed by full path, so a file that already has a category
 * keeps it on rescan. A failure on one file is logged and counted without stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;

namespace LanviTec.App.Services;

/// <summary>
/// Bir medya ana klasörünü tarar ve videoları veritabanına yazar. Kayıtlı dosyanın kategorisi
/// korunur; yeni dosya, kökün altındaki ilk klasörün adını kategori olarak alır.
/// </summary>
public sealed class MediaScannerService
{
    private readonly DatabaseService _database;
    private readonly FfprobeService _ffprobe = new();

    public MediaScannerService(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>Başarılı ve hatalı dosya sayısını döndürür.</summary>
    public async Task<(int Success, int Failed)> ScanAsync(string rootFolder, IProgress<(int Done, int Total, string FileName)>? progress = null)
    {
        // Setting AttributesToSkip to zero includes hidden and system files, which the default
        // options skip, and IgnoreInaccessible passes over folders that cannot be read.
        var files = Directory.EnumerateFiles(rootFolder, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
            // The main window's media list and root refresh take the same files and engine names.
            .Where(file => MainWindow.SupportedVideoExtensions.Contains(Path.GetExtension(file)))
            .ToList();

        // Keys are full paths compared without regard to case, so the lookup below matches the
        // same file even if casing or path form differ.
        var existing = new Dictionary<string, MediaFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var media in await _database.GetMediaFilesUnderRootAsync(rootFolder))
        {
            if (!string.IsNullOrWhiteSpace(media.FilePath))
                existing[Path.GetFullPath(media.FilePath)] = media;
        }

        int success = 0;
        int failed = 0;

        for (int i = 0; i < files.Count; i++)
        {
            var file = files[i];
            // Done is the number of files already handled before this one.
            progress?.Report((i, files.Count, Path.GetFileName(file)));

            try
            {
                var info = await _ffprobe.AnalyzeAsync(file);
                info.EngineName = MainWindow.BuildEngineName(rootFolder, file);

                if (existing.TryGetValue(Path.GetFullPath(file), out var known) && !string.IsNullOrWhiteSpace(known.CategoryName))
                {
                    info.CategoryName = known.CategoryName;
                    info.CategoryColor = known.CategoryColor;
                }
                else
                {
                    // For root C:\Media and file C:\Media\Action\2020\a.mp4, relative is
                    // Action\2020 and the category is Action, while a file directly in the root
                    // gives "." and gets no category.
                    var relative = Path.GetRelativePath(rootFolder, Path.GetDirectoryName(file) ?? rootFolder);
                    var category = relative == "." ? "" : relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                    if (!string.IsNullOrWhiteSpace(category))
                    {
                        await _database.EnsureCategoryExistsAsync(category);
                        info.CategoryName = category;
                        info.CategoryColor = "#4DBDE8";
                    }
                }

                await _database.InsertOrUpdateMediaFileAsync(info);
                success++;
            }
            catch (Exception ex)
            {
                failed++;
                AppLog.Warn($"Medya tarama: dosya eklenemedi: {file} — {ex.Message}");
            }
        }

        // A final report with Done equal to Total and an empty name marks completion.
        progress?.Report((files.Count, files.Count, ""));
        return (success, failed);
    }
}
