/*
 * Keeps the application to a single running instance through a named mutex. It sends unhandled
 * exceptions from both the UI thread and the whole app domain to an appended log file. It then
 * creates the main window, registers it with Global and shows it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using static App.Strings.StringPool;

namespace DRADETEC
{
    public partial class App : Application
    {
        public static Mutex _mutex;
        private static bool _ownsMutex;

        public static MainWindow MainWindowInstance { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew;
            // Requesting initial ownership means the first process holds the mutex, while a later
            // process gets createdNew false and shuts down before any window is made.
            _mutex = new Mutex(true, GetString147(), out createdNew);
            _ownsMutex = createdNew;
            DispatcherUnhandledException += (s, args) => LogException(args.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, args) => LogException((Exception)args.ExceptionObject);
            if (!createdNew)
            {
                Shutdown();
                return;
            }
            MainWindowInstance = new MainWindow();
            Global.SetMainWindow(MainWindowInstance);
            MainWindowInstance.Show();
        }

        private static void LogException(Exception exception)
        {
            File.AppendAllText(GetString148(), string.Format(GetString149(), DateTime.Now, exception));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Only the process that created the mutex releases it, since releasing a mutex that
            // the thread does not own throws.
            if (_ownsMutex)
            {
                _mutex?.ReleaseMutex();
            }
            base.OnExit(e);
        }
    }
}
