/*
 * Holds per-item accessibility flags for playout records and turns durations into percentages for
 * report totals.
 */
using System;

namespace LanviTec.App.Core.Playout;

public sealed record AccessibilityRecord(
    DateTime Start, DateTime End, string Title,
    bool Subtitled, string SubtitleMode,
    bool SignLanguage, bool AudioDescription, string AgeRating, string Warnings)
{
    /// <summary>
    /// Clamped at zero, so a record whose End is before its Start adds no time instead of negative
    /// time.
    /// </summary>
    public double Seconds => Math.Max(0, (End - Start).TotalSeconds);
}

public sealed record AccessibilityTotals(double Seconds, double Subtitled, double SignLanguage, double AudioDescription)
{
    /// <summary>
    /// Gives zero when whole is zero or negative, otherwise rounds to one decimal; for example part
    /// 45 and whole 120 gives 37.5.
    /// </summary>
    public static double Percent(double part, double whole) =>
        whole <= 0 ? 0 : Math.Round(part * 100 / whole, 1);
}
