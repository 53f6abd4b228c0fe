/*
 * Enforces one running instance per session: a repeat launch signals the first through a named
 * event and exits, while the first builds the Installer and runs the WPF loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace BuildYourFuture
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool trayMode = args.Any(a => a.Equals("-Tray", StringComparison.OrdinalIgnoreCase) || a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            bool createdNew;
            // createdNew is false if another process in this session already holds the name.
            Mutex mutex = new Mutex(true, @"Local\BuildYourFutureInstaller", out createdNew);
            EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BuildYourFutureInstallerShow");

            if (!createdNew)
            {
                showEvent.Set();
                return 0;
            }

            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Installer main = new Installer(showEvent, trayMode);
            main.Start();
            app.Run();
            // Keeps the mutex reachable until the loop ends, so the name stays held.
            GC.KeepAlive(mutex);
            return 0;
        }
    }
}
