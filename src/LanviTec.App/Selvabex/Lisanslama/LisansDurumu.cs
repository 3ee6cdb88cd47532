/*
 * Declares a three-value enum for the license state.
 */
namespace Selvabex.Lisanslama;

/// <summary>
/// Lisansli is value zero, so a default LisansDurumu reads as Lisansli.
/// </summary>
public enum LisansDurumu { Lisansli, Deneme, DenemeBitti }
