// Общие значения вкладки "Цветокоррекция" (яркость, контраст, нас., LUT...).
using System;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Models;

namespace LanviTec.App.Views.Common;

/// <summary>Рабочие значения цветокоррекции.</summary>
public sealed class ColorGradeValues
{
    /// <summary>
    /// Holds one set of color-grade settings as doubles so the same editing code can serve three
    /// item types; From copies an item's values in and ApplyTo writes them back.
    /// </summary>
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Gamma { get; set; }
    public double Saturation { get; set; }
    public double Hue { get; set; }
    public double Temperature { get; set; }
    public double Tint { get; set; }
    /// <summary>
    /// These defaults matter only for a bare new instance; every From overload overwrites them with
    /// the item's own values.
    /// </summary>
    public double LutStrength { get; set; } = 100;
    public string? Lut { get; set; }
    public bool ChromaEnabled { get; set; }
    public string ChromaColor { get; set; } = "green";
    public double ChromaTolerance { get; set; } = 40;
    public double ChromaSoftness { get; set; } = 20;
    public double ChromaSpill { get; set; } = 50;

    /// <summary>
    /// Brightness, Contrast and Gamma are read from VideoRed, VideoGreen and VideoBlue, and ApplyTo
    /// writes them back to the same three, so a From followed by ApplyTo keeps each value.
    /// </summary>
    public static ColorGradeValues From(PlaylistItem i) => new()
    {
        Brightness = i.VideoRed, Contrast = i.VideoGreen, Gamma = i.VideoBlue,
        Saturation = i.VideoSaturation, Hue = i.VideoHue, Temperature = i.VideoTemperature, Tint = i.VideoTint,
        Lut = i.VideoLut, LutStrength = i.VideoLutStrength,
        ChromaEnabled = i.VideoChromaEnabled, ChromaColor = i.VideoChromaColor,
        ChromaTolerance = i.VideoChromaTolerance, ChromaSoftness = i.VideoChromaSoftness, ChromaSpill = i.VideoChromaSpill,
    };
    /// <summary>
    /// Copies every field without casts or rounding.
    /// </summary>
    public void ApplyTo(PlaylistItem i)
    {
        i.VideoRed = Brightness; i.VideoGreen = Contrast; i.VideoBlue = Gamma;
        i.VideoSaturation = Saturation; i.VideoHue = Hue; i.VideoTemperature = Temperature; i.VideoTint = Tint;
        i.VideoLut = Lut; i.VideoLutStrength = LutStrength;
        i.VideoChromaEnabled = ChromaEnabled; i.VideoChromaColor = ChromaColor;
        i.VideoChromaTolerance = ChromaTolerance; i.VideoChromaSoftness = ChromaSoftness; i.VideoChromaSpill = ChromaSpill;
    }
    /// <summary>
    /// Pairs Brightness, Contrast and Gamma with Red, Green and Blue, the same mapping that ApplyTo
    /// uses for this type.
    /// </summary>
    public static ColorGradeValues From(KjItem i) => new()
    {
        Brightness = i.Red, Contrast = i.Green, Gamma = i.Blue, Saturation = i.Saturation,
        Hue = i.Hue, Temperature = i.Temperature, Tint = i.Tint, Lut = i.Lut, LutStrength = i.LutStrength,
        ChromaEnabled = i.ChromaEnabled, ChromaColor = i.ChromaColor,
        ChromaTolerance = i.ChromaTolerance, ChromaSoftness = i.ChromaSoftness, ChromaSpill = i.ChromaSpill,
    };
    public void ApplyTo(KjItem i)
    {
        // These four values are rounded to int using Math.Round's default round-half-to-even rule,
        // so 2.5 becomes 2 and 3.5 becomes 4, and a later From returns only whole numbers.
        i.Red = (int)Math.Round(Brightness); i.Green = (int)Math.Round(Contrast); i.Blue = (int)Math.Round(Gamma);
        // Hue, Temperature and Tint are assigned without rounding, unlike the four values above.
        i.Saturation = (int)Math.Round(Saturation); i.Hue = Hue; i.Temperature = Temperature; i.Tint = Tint;
        i.Lut = Lut; i.LutStrength = LutStrength;
        i.ChromaEnabled = ChromaEnabled; i.ChromaColor = ChromaColor;
        i.ChromaTolerance = ChromaTolerance; i.ChromaSoftness = ChromaSoftness; i.ChromaSpill = ChromaSpill;
    }
    /// <summary>
    /// Mirrors the KjItem overload field for field.
    /// </summary>
    public static ColorGradeValues From(MediaKjItem i) => new()
    {
        Brightness = i.Red, Contrast = i.Green, Gamma = i.Blue, Saturation = i.Saturation,
        Hue = i.Hue, Temperature = i.Temperature, Tint = i.Tint, Lut = i.Lut, LutStrength = i.LutStrength,
        ChromaEnabled = i.ChromaEnabled, ChromaColor = i.ChromaColor,
        ChromaTolerance = i.ChromaTolerance, ChromaSoftness = i.ChromaSoftness, ChromaSpill = i.ChromaSpill,
    };
    /// <summary>
    /// Uses the same rounding and mapping as the KjItem overload, so both item types end up with
    /// identical values when ApplyTo is called from one instance.
    /// </summary>
    public void ApplyTo(MediaKjItem i)
    {
        i.Red = (int)Math.Round(Brightness); i.Green = (int)Math.Round(Contrast); i.Blue = (int)Math.Round(Gamma);
        i.Saturation = (int)Math.Round(Saturation); i.Hue = Hue; i.Temperature = Temperature; i.Tint = Tint;
        i.Lut = Lut; i.LutStrength = LutStrength;
        i.ChromaEnabled = ChromaEnabled; i.ChromaColor = ChromaColor;
        i.ChromaTolerance = ChromaTolerance; i.ChromaSoftness = ChromaSoftness; i.ChromaSpill = ChromaSpill;
    }
}
