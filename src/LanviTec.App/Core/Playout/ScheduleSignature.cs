using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LanviTec.App.Core.Playout;

/// <summary>Yayın akışının değişip değişmediğini anlamak için imza.
/// items = her kayıt (kimlik, başlama zamanı ya da null, süre sn, ad); zaman dakikaya, süre tam saniyeye yuvarlanır.
/// Sonuç SHA-256 özetinin onaltılık metnidir.</summary>
public static class ScheduleSignature
{
    public static string Compute(IEnumerable<(string Id, DateTime? When, double Secs, string Ad)> items)
    {
        var sb = new StringBuilder();
        foreach (var (id, when, secs, ad) in items)
        {
            // Seconds are dropped and Kind is lost, so times in the same minute sign the same; the
            // Kind of a time is ignored.
            var w = when.HasValue
                ? new DateTime(when.Value.Year, when.Value.Month, when.Value.Day, when.Value.Hour, when.Value.Minute, 0)
                    .ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture)
                : "-";
            // The unit and record separators keep the field edges distinct, so ("ab","c") and
            // ("a","bc") do not collide unless a field itself holds these characters; order of
            // items matters.
            sb.Append(id).Append('\u001F').Append(w).Append('\u001F').Append(Math.Round(secs).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\u001F').Append(ad).Append('\u001E');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
