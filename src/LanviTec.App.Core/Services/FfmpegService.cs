using System.Globalization;
using LanviTec.App.Helpers;

namespace LanviTec.App.Services;

/// <summary>ffmpeg ile medya işleri (küçük resim).</summary>
public sealed class FfmpegService
{
    /// <summary>Videodan küçük resim üretir; yol <see cref="AppPaths.GetThumbnailPathForVideo"/>'dur. Üretilemezse null.</summary>
    public async Task<string?> CreateThumbnailAsync(string videoPath)
    {
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath)) return null;
        var target = AppPaths.GetThumbnailPathForVideo(videoPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Written under a temporary name and moved, so a half-written file never stands at the
        // final path. A clip shorter than the 3 s seek gives no frame, so the start is tried next.
        var temp = target + ".tmp.jpg";
        try
        {
            foreach (var seek in new[] { 3.0, 0.0 })
            {
                var (code, _, _) = await FfmpegTools.RunAsync(FfmpegTools.Ffmpeg,
                [
                    "-hide_banner", "-loglevel", "error", "-y", "-ss", seek.ToString(CultureInfo.InvariantCulture), "-i", videoPath,
                    "-frames:v", "1", "-vf", "scale=320:-2", "-q:v", "4", temp,
                ], 60);
                if (code == 0 && File.Exists(temp) && new FileInfo(temp).Length > 0)
                {
                    File.Move(temp, target, true);
                    return target;
                }
            }
            return null;
        }
        catch { return null; }
        finally { try { File.Delete(temp); } catch { } }
    }
}
