namespace LanviTec.App.Core.Engine;

/// <summary>
/// H.264 / HEVC kodlayıcı seçimi: NVIDIA NVENC (h264_nvenc, hevc_nvenc) veya yazılım
/// fallback'i (libx264, libx265). Yayın için NVENC parametreleri:
/// preset p4 (performans/kalite dengesi), tune ll (düşük gecikme), rc cbr (yayın bant
/// genişliği), spatial AQ 1, B-kare 0.
/// </summary>
public static class VideoEncoders
{
    public const string Auto = "auto";

    public static bool NvidiaAvailable => _nvidia.Value;

    /// <summary>Seçili codec → (auto ise donanım durumuna göre) gerçek ffmpeg kodlayıcı adı.</summary>
    public static string Resolve(string? configured)
    {
        var c = (configured ?? "").Trim();
        if (c.Length == 0 || c.Equals(Auto, StringComparison.OrdinalIgnoreCase))
            return NvidiaAvailable ? "h264_nvenc" : "libx264";
        if (IsNvenc(c) && !NvidiaAvailable)
            return c.StartsWith("hevc", StringComparison.OrdinalIgnoreCase) ? "libx265" : "libx264";
        return c;
    }

    public static bool IsNvenc(string codec) => codec.EndsWith("_nvenc", StringComparison.OrdinalIgnoreCase);

    /// <summary>Yayın kodlayıcı argümanları (ölçek filtresi ve bt709 renk uzayı ile).</summary>
    public static string NvencStreamArgs(string codec, int bitrateKbps, int fps, string scale)
        => $"-codec:v {codec} -preset:v p4 -tune:v ll -rc:v cbr -bf:v 0 -spatial-aq:v 1 " +
           $"{(codec.StartsWith("h264", StringComparison.OrdinalIgnoreCase) ? "-profile:v high " : "")}" +
           $"-b:v {bitrateKbps}k -maxrate:v {bitrateKbps}k -bufsize:v {bitrateKbps * 2}k " +
           $"-g:v {fps * 2} " +
           "-colorspace:v bt709 -color_primaries:v bt709 -color_trc:v bt709 " +
           $"-filter:v fps={fps},{scale}:out_color_matrix=bt709:out_range=tv,format=nv12 ";

    /// <summary>
    /// Recording uses VBR with a peak of twice the target bitrate; scale takes a WxH resolution and
    /// the display aspect ratio is forced to 16:9.
    /// </summary>
    public static string NvencRecordArgs(string codec, int bitrateKbps, int fps, string resolution)
        => $"-codec:v {codec} -preset:v p5 -rc:v vbr -spatial-aq:v 1 " +
           $"{(codec.StartsWith("h264", StringComparison.OrdinalIgnoreCase) ? "-profile:v high " : "")}" +
           $"-b:v {bitrateKbps}k -maxrate:v {bitrateKbps * 2}k -bufsize:v {bitrateKbps * 2}k " +
           $"-g:v {fps * 2} " +
           "-colorspace:v bt709 -color_primaries:v bt709 -color_trc:v bt709 " +
           $"-filter:v fps={fps},scale={resolution}:out_color_matrix=bt709:out_range=tv,format=nv12,setdar=16/9 ";

    private static bool DetectNvidia()
    {
        try
        {
            // Only the presence of the 64-bit NVENC DLL in the system folder is checked; the GPU
            // itself is never probed.
            return File.Exists(Path.Combine(Environment.SystemDirectory, "nvEncodeAPI64.dll"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Detected once per process, so installing a driver later needs a restart.
    /// </summary>
    private static readonly Lazy<bool> _nvidia = new(DetectNvidia);
}
