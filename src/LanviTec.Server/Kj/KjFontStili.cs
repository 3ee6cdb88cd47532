namespace LanviTec.Server.Kj;

/// <summary>Bir font dosyasının aile, kalınlık ve eğiklik kaydı.</summary>
public sealed record KjFontStili(string Id, string Aile, string TamAd,
    int Agirlik, bool Italik, string Yol, int Sira, bool Varlik);
