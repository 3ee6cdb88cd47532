using System.Windows.Controls;

namespace LanviTec.App;

/// <summary>Medya önizlemesinin oynatıcısı; konumu (Position) önizleme zamanını verir.</summary>
public sealed class MediaElementControl : MediaElement
{
}
