namespace Selvabex.Lisanslama;

/// <summary>Sunucu işleminin sonucu. Durum: tamam, dolu, gecersiz, suresi-doldu, birakildi ya da hata.</summary>
public sealed record LisansSonucu(string Durum, string Mesaj, IReadOnlyList<LisansMakinesi> Makineler, string? TasimaAdresi)
{
    internal static LisansSonucu Hata(string mesaj) => new("hata", mesaj, Array.Empty<LisansMakinesi>(), null);
}

/// <summary>Lisansı kullanan bilgisayar ve son görülme anı.</summary>
public sealed record LisansMakinesi(string PcId, DateTime Son);
