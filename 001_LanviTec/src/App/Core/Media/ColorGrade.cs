using LanviTec.App.Helpers;

namespace LanviTec.App.Core.Media;

/// <summary>Renk düzenleme: LUT (.cube) dosyaları motorun LUT klasöründe durur; web sunucusu da aynı klasörü okur.</summary>
public static class ColorGrade
{
    public static string LutDirectory
    {
        get
        {
            var dir = Path.Combine(AppPaths.ProgramDataRoot, "SelvabexEngine", "lut");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
