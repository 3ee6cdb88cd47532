namespace LanviTec.App.Core.Playout;

/// <summary>CasparCG'de üst üste binen şey katmandır. Motorun sabit katman numaraları burada tek yerde
/// durur; ayarlanabilir katmanların bunlarla ve birbirleriyle çakışmadığı da burada denetlenir.</summary>
public static class EngineLayers
{
    /// <summary>Ana görüntü.</summary>
    public const int ProgramVideo = 10;
    /// <summary>Anons mikrofonu.</summary>
    public const int Announcer = 70;
    /// <summary>Canlı logo.</summary>
    public const int LiveLogo = 80;
    /// <summary>Haber bandı.</summary>
    public const int NewsTicker = 90;
    /// <summary>
    /// Subtitle layer.
    /// </summary>
    public const int Subtitle = 95;
    /// <summary>
    /// Range kept for user KJ layers, both ends included (100..579).
    /// </summary>
    public const int UserKjStart = 100;
    public const int UserKjEnd = 579;
    /// <summary>Logo.</summary>
    public const int Logo = 580;
    /// <summary>Güvenli alan kılavuzu.</summary>
    public const int ActionSafePreview = 599;
    /// <summary>Otomatik reklam bandı.</summary>
    public const int AutoBanner = 610;
    /// <summary>Promo videosu.</summary>
    public const int PromoMov = 620;
    /// <summary>Promo HTML grafiği.</summary>
    public const int PromoHtml = 621;


    /// <summary>Ayarlanabilir katmanları denetler: geçerli aralık, sabit katmanlarla çakışma ve
    /// birbirleriyle aynı katmanı kullanma.</summary>
    public static List<string> ValidateConfigurableLayers(IReadOnlyDictionary<string, int> layers)
    {
        var errors = new List<string>();
        foreach (var (name, l) in layers)
        {
            // Allowed range is 11..9999; 10 and below clash with program video or sit below it.
            if (l <= ProgramVideo || l > 9999)
                errors.Add($"{name}: {l} geçersiz. 11 ile 9999 arasında olmalı (10 ana videonun katmanıdır).");
            else if (l == LiveLogo)
                errors.Add($"{name}: {l} canlı logo katmanıyla çakışıyor.");
            else if (l == Announcer)
                errors.Add($"{name}: {l} anons mikrofonu katmanıyla çakışıyor.");
            else if (l == NewsTicker)
                errors.Add($"{name}: {l} haber bandı katmanıyla çakışıyor.");
            else if (l == Subtitle)
                errors.Add($"{name}: {l} altyazı katmanıyla çakışıyor.");
            else if (l >= UserKjStart && l <= UserKjEnd)
                errors.Add($"{name}: {l} kullanıcı KJ aralığında ({UserKjStart}-{UserKjEnd}).");
            else if (l == ActionSafePreview)
                errors.Add($"{name}: {l} güvenli alan kılavuzu katmanı.");
        }
        // Duplicates are reported separately, so a layer both fixed-clashing and shared produces
        // two messages.
        foreach (var group in layers.GroupBy(x => x.Value).Where(g => g.Count() > 1))
            errors.Add($"{string.Join(" ve ", group.Select(x => x.Key))} aynı katmanı ({group.Key}) kullanıyor.");
        return errors;
    }
}
