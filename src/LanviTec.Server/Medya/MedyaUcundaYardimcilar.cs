/*
 * Declares the data shapes that the media code passes around, as immutable records plus one
 * mutable class, KjSecimi. The shapes nest: ProgramAdlariIstegi holds ProgramKuraliIstegi rules,
 * and each rule holds KjSecimi choices. Several records carry boolean flags that default to true,
 * so a caller that omits them gets them set.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Web;
using System.Net.Mail;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using LanviTec.App.Core;
using LanviTec.App.Core.Media;
using LanviTec.App.Services;
using LanviTec.Server.Veri;

namespace LanviTec.Server.Medya;

/// <summary>
/// Ad and Kjler are nullable, so any reader must handle a missing name and a missing choice list
/// separately from Klasor.
/// </summary>
public sealed record ProgramKuraliIstegi(string Klasor, string? Ad, List<KjSecimi>? Kjler);

/// <summary>
/// One caption choice: Kaynak "kart" takes the Playout card KartId, "sablon" builds from the
/// template SablonId/SablonAdi with the field values in Veri.
/// </summary>
public sealed class KjSecimi
{
    public string? Kaynak { get; set; }
    public string? KartId { get; set; }
    public string? SablonId { get; set; }
    public string? SablonAdi { get; set; }
    /// <summary>
    /// Veri starts as an empty dictionary, so it is non-null unless a caller assigns null.
    /// </summary>
    public Dictionary<string, string> Veri { get; set; } = new();
}

public sealed record ProgramAdlariIstegi(List<ProgramKuraliIstegi>? Kurallar);

public sealed record ProgramUygulaIstegi(string Klasor, bool KayitliListeler = true, bool YayinListesi = true);

/// <summary>
/// Varsayilan, KayitliListeler and YayinListesi all default to true.
/// </summary>
public sealed record KlasoreGoruntuIstegi(
    string DosyaYolu,
    MediaVideoSettings Goruntu,
    bool Varsayilan = true,
    bool KayitliListeler = true,
    bool YayinListesi = true);

/// <summary>
/// Unlike the records above, these three flags have no defaults and must be supplied, while
/// Goruntu, Bant and Kaldir default to null.
/// </summary>
public sealed record KjUygulaIstegi(
    List<int>? Idler,
    string Kip,
    List<KjSecimi>? Kjler,
    bool Varsayilan,
    bool KayitliListeler,
    bool YayinListesi,
    MediaVideoSettings? Goruntu = null,
    MediaOverlaySettings? Bant = null,
    List<string>? Kaldir = null);

/// <summary>
/// Idler is nullable, so an absent list arrives as null rather than empty.
/// </summary>
public sealed record KjDurumIstegi(List<int>? Idler);
