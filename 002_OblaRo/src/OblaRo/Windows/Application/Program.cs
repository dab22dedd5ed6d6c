/*
 * Main records a startup JIT profile under local app data, then StartLegacy adds the Libraries
 * search paths, hooks the error and assembly-resolve handlers, and calls Run, which builds and
 * runs the WPF App inside that guarded scope.
 */
using OblaRo.Desktop.Windows;
using OblaRo.Windows;
using System;
using System.IO;
using System.Runtime;
using System.Windows;

namespace OblaRo.Windows.Application
{
    public static class Program
    {
        private const string AppName = "OblaRo";
        private const string LibPath = "Libraries";

        [System.STAThreadAttribute()]
        static void Main()
        {
            var profileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "ProfileOptimization");
            // The folder must exist before SetProfileRoot uses it.
            Directory.CreateDirectory(profileFolder);
            ProfileOptimization.SetProfileRoot(profileFolder);
            ProfileOptimization.StartProfile("Startup.profile");
            Bootstrapper.StartLegacy(AppName, Run, LibPath);
        }

        private static void Run()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();

        }
    }
}
