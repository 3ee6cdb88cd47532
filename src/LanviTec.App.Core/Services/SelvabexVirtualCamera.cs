namespace LanviTec.App.Services;

/// <summary>
/// Program çıkışını Windows 11 sanal kamerası olarak veren selvabex Sanal Kamera. Kamerayı
/// SelvabexVCam.dll (üreticinin sürücüsü) sağlar; bu kaynaklarda yok (stand-in): kamera
/// desteklenmiyor sayılır, kayıt ve başlatma başarısız döner.
/// </summary>
public static class SelvabexVirtualCamera
{
    /// <summary>E_NOTIMPL.</summary>
    const int NotImplemented = unchecked((int)0x80004001);

    public static bool IsSupported => false;
    public static bool IsRegistered() => false;
    public static Task<bool> RegisterAsync() => Task.FromResult(false);
    /// <summary>HRESULT; negatifse kamera açılamadı.</summary>
    public static Task<int> StartAsync() => Task.FromResult(NotImplemented);
    public static Task StopAsync() => Task.CompletedTask;
}
