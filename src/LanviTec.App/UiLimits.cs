namespace LanviTec.App;

/// <summary>
/// Kullanıcı UI ölçek değerlerine uygulanan güvenli aralıklar.
/// </summary>
public static class UiLimits
{
    public const double FontMin = 0.9, FontMax = 1.2;
    public const double CardMin = 0.8, CardMax = 1.4;
    /// <summary>
    /// Unlike the scale factors above, these bounds are whole values well away from 1.0.
    /// </summary>
    public const double RowMin = 40,   RowMax = 80;
}
