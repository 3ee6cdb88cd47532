// TEMP (i13): placeholders for types other helpers own, so App.xaml.cs compiles in this branch. The lead deletes this file.
using System.Windows;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        public void ReportBackgroundError(string message) => throw new NotImplementedException();
    }
}
