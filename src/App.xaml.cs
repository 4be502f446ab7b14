using System;
using System.Windows;

namespace BelleVel.Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Ако вече е изтеглена нова версия на launcher-а, я инсталираме, стартираме новия .exe
        /// и се затваряме, преди да покажем прозореца.
        /// При грешка продължаваме тихо със старото копие.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before base.OnStartup, so once a pending copy is installed and restarted, this
            // copy never raises Startup.
            var exe = System.Reflection.Assembly.GetEntryAssembly().Location;
            if (Core.SelfUpdater.ApplyPending(exe))
            {
                try
                {
                    Core.SelfUpdater.Restart(exe);
                    // If Restart throws, Shutdown is skipped and startup continues with this copy.
                    Shutdown();
                    return;
                }
                catch { /* fall through and run the old copy */ }
            }
            base.OnStartup(e);
        }

        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // Отмяна — не е грешка; не показваме съобщение.
                if (e.ExceptionObject is Exception ex && IsCancellation(ex)) return;
                // A failure while showing the box is swallowed so this handler never throws
                // itself.
                try { MessageBox.Show("BelleVel Launcher: " + e.ExceptionObject, "BelleVel Launcher", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
            };
            DispatcherUnhandledException += (s, e) =>
            {
                // Only cancellations are marked handled; any other exception keeps WPF's default
                // handling.
                if (IsCancellation(e.Exception)) { e.Handled = true; return; }
            };
        }

        internal static bool IsCancellation(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is OperationCanceledException) return true;
                if (e is AggregateException ae)
                {
                    // An empty AggregateException does not count as cancellation; otherwise every
                    // inner exception must, checked recursively.
                    bool all = ae.InnerExceptions.Count > 0;
                    foreach (var inner in ae.InnerExceptions) all &= IsCancellation(inner);
                    return all;
                }
            }
            return false;
        }
    }
}
