using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanviTec.App.Core.Playout;

/// <summary>Türkçe metni ve dillere göre çevirileriyle bir anons satırı.</summary>
public sealed record SpeechLine(long Id, string Text, Dictionary<string, string> Translations)
{
    /// <summary>Dil boş ya da "tr" ise asıl metin; aksi halde o dilin çevirisi, yoksa boş metin.</summary>
    public string In(string? lang) => string.IsNullOrEmpty(lang) || lang == "tr" ? Text
        : Translations.TryGetValue(lang, out var v) ? v : "";
}
