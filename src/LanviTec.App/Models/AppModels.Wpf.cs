namespace LanviTec.App.Models
{
    /// <summary>Renge göre kodlanmış bir günlük kaydı satırı.</summary>
    public sealed class SystemLogLine
    {
        public string Text { get; }
        public System.Windows.Media.Brush Brush { get; }
        public SystemLogLine(string text, System.Windows.Media.Brush brush)
        {
            Text = text;
            Brush = brush;
        }
    }

    /// <summary>
    /// A display row for the as-run log. Every field is preformatted text except the event colour.
    /// </summary>
    public sealed class AsRunRow
    {
        public string Time { get; init; } = "";
        public string Event { get; init; } = "";
        public string Title { get; init; } = "";
        public string Category { get; init; } = "";
        public string Duration { get; init; } = "";
        public string File { get; init; } = "";
        public string Note { get; init; } = "";
        public System.Windows.Media.Brush EventBrush { get; init; } = System.Windows.Media.Brushes.Gray;
    }
}
