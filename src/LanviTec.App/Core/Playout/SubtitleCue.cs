namespace LanviTec.App.Core.Playout;

/// <summary>Video zamanında (sn) başlangıç–bitiş aralığı ve o aralıkta gösterilecek altyazı metni.</summary>
public sealed record SubtitleCue(double Start, double End, string Text);
