using System;
using System.Windows;
using Calrevel.Updater.CompositionRoot;
using Calrevel.Updater.UI;

namespace Calrevel.Updater
{
    /// <summary>
    /// The updater's start: builds the object graph, shows the status window over the state
    /// monitor, runs the app start and ends the process with the exit code it returns.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ICompositionRoot compositionRoot = new DiyCompositionRoot();
            // Built here, on the UI thread: the window keeps this thread's dispatcher for the
            // state changes raised on other threads.
            new WpfWindowUI(compositionRoot.GetSystemStateMonitor()).Show();

            ExitCodes exitCode = await compositionRoot.GetAppStart().StartAsync();
            // DefaultAppStart's logger runs on a foreground thread that is never stopped, so the
            // process is ended here rather than by returning from Main.
            Environment.Exit((int)exitCode);
        }
    }
}
