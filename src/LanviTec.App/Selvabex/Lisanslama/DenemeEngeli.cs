namespace Selvabex.Lisanslama;

/// <summary>Denemenin neden kullanılamadığı; Yok ise deneme sürüyor ya da lisans var.</summary>
public enum DenemeEngeli { Yok, SureDoldu, InternetGerekli, SaatYanlis, SanalMakine }
