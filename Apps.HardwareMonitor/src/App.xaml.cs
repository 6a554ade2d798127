using System.Windows;

namespace Apps.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for App.xaml: opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
