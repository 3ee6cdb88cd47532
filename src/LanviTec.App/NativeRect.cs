using System.Runtime.InteropServices;

namespace LanviTec.App;

/// <summary>Win32 RECT (GetClientRect'in doldurduğu pencere alanı).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left, Top, Right, Bottom;
}
