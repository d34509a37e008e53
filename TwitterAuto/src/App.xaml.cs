using System.Windows;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for App.xaml: opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
