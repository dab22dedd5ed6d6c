using System.Windows;

namespace OblaRo.Tools.Updater.Windows
{
    public partial class App : Application
    {
    }
}
