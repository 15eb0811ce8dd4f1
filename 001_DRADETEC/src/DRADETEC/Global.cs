/*
 * Holds the launcher's shared state and helpers that the UI pages use: the main window, server
 * address strings from the string pool, and the server info record. LoginPlayer sends the
 * credentials and a generated secret code through ApiClient. On a success status it stores the
 * username and a password encrypted for the current user in the registry, fills PlayerInfo, and by
 * default fades the window over to LauncherPage. SetMainWindow must run before the minimize, hide
 * and show helpers, which use mainWindow directly.
 */
namespace DRADETEC
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Media.Animation;
    using Microsoft.Win32;
    using Microsoft.CSharp.RuntimeBinder;
    using Hardcodet.Wpf.TaskbarNotification;
    using global::App.Strings;

    public class Global
    {
        public static readonly int LauncherVersion = 15;
        public static string RegistryPrefix = StringPool.GetString54();
        public static string ServerURL = StringPool.GetString55();
        public static string ServerAPIs = StringPool.GetString42();
        public static readonly string ServerAPI = StringPool.GetString56();

        /// <summary>
        /// Stays null until SetMainWindow assigns it, so OnPlayerMinimize, OnPlayerCloseApp and
        /// openApp throw NullReferenceException if called earlier.
        /// </summary>
        public static MainWindow mainWindow;
        public static bool PlayerLogged = false;

        public static int ActualLauncher;
        public static launcher_info ServerInfo;
        public static double screenWidth;
        public static double screenHeight;

        public static void SetMainWindow(MainWindow window)
        {
            mainWindow = window;
        }

        public static void WriteLine(string message)
        {
            // Appends to a log file next to the running assembly. The true argument selects append
            // mode, and the file is opened and closed on every call.
            using (var sw = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringPool.GetString46(), true))
            {
                sw.WriteLine(string.Format(StringPool.GetString47(), DateTime.Now.ToString() + StringPool.GetString48(), message));
            }
        }

        public static void OpenNextPage(Page nextPage)
        {
            // The page is set to zero opacity before it becomes the window content, so it first
            // appears invisible and then fades to 1 over one second. This must run on the UI
            // thread.
            nextPage.Opacity = 0;
            (Application.Current.MainWindow as MainWindow).Content = nextPage;
            var animation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));
            nextPage.BeginAnimation(Page.OpacityProperty, animation);
        }

        /// <summary>
        /// A pageGoNext of 0 (the default) moves to LauncherPage after a successful login. Any
        /// other value only saves the credentials and returns true. The method returns false when
        /// the status does not match, or when the request, parse or registry write throws; such
        /// exceptions are logged and not rethrown.
        /// </summary>
        public static async Task<bool> LoginPlayer(string username, string password, int pageGoNext = 0)
        {
            var data = new Dictionary<string, object>()
            { { StringPool.GetString181(), username }, { StringPool.GetString63(), password }, { StringPool.GetString182(), ApiClient.GenerateSecretCode() }
            };

            try
            {
                dynamic result = JsonConvert.DeserializeObject<dynamic>(await ApiClient.SendRequestAsync(StringPool.GetString183(), data));

                if (result.status == StringPool.GetString185())
                {
                    // CreateSubKey opens an existing key, so a later login overwrites the saved
                    // values instead of failing.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringPool.GetString107()))
                    {
                        key.SetValue(RegistryPrefix + StringPool.GetString134(), username);
                        // Only this Windows user can read the saved password back.
                        key.SetValue(RegistryPrefix + StringPool.GetString136(), Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)));
                    }
                    PlayerInfo.Instance.PlayerName = username;
                    PlayerInfo.Instance.PlayerPassword = password;
                    if (pageGoNext == 0)
                    {
                        // Invoke moves the page change onto the UI thread, because the code after
                        // the await may be running elsewhere.
                        Application.Current.Dispatcher.Invoke(() => { OpenNextPage(new LauncherPage()); });
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                WriteLine(string.Format(StringPool.GetString186(), e, e.Message));
            }

            return false;
        }

        public static void OpenBrowser(string url)
        {
            WriteLine(StringPool.GetString49() + url);
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                // Any failure of the direct start is caught. On Windows the method retries through
                // a shell command with a pooled replacement applied to the URL. On other platforms
                // it rethrows the original exception.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    url = url.Replace(StringPool.GetString50(), StringPool.GetString51());
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StringPool.GetString52(), StringPool.GetString53() + url) { CreateNoWindow = true });
                }
                else
                {
                    throw;
                }
            }
        }

        public static void OnPlayerMinimize()
        {
            mainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Hiding keeps the process and tray icon alive, and openApp brings the window back.
        /// </summary>
        public static void OnPlayerCloseApp()
        {
            mainWindow.Hide();
        }

        public static void ShowPlayerAlert(string header, string message, BalloonIcon icon)
        {
            mainWindow?.TrayIcon.ShowBalloonTip(header, message, icon);
        }

        public static void openApp()
        {
            // Show alone would leave a window minimized by OnPlayerMinimize still minimized, so
            // the state is also reset.
            mainWindow.Show();
            mainWindow.WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// A mutable record held in Global.ServerInfo: a version, a cache version, and three content
    /// blocks, each with text, a title and a URL. The properties are plain get/set with no
    /// validation, and each one starts at 0 or null.
    /// </summary>
    public class launcher_info
    {
        private int _version;
        private int _cache_version;

        public int version
        {
            get => _version;
            set => _version = value;
        }
        public int cache_version
        {
            get => _cache_version;
            set => _cache_version = value;
        }

        private string _MainBlock;
        private string _SecondBlock;
        private string _SecondBlock2;
        private string _MainBlockTitle;
        private string _SecondBlockTitle;
        private string _SecondBlock2Title;

        public string MainBlock { get => _MainBlock; set => _MainBlock = value; }
        public string SecondBlock { get => _SecondBlock; set => _SecondBlock = value; }
        public string SecondBlock2 { get => _SecondBlock2; set => _SecondBlock2 = value; }
        public string MainBlockTitle { get => _MainBlockTitle; set => _MainBlockTitle = value; }
        public string SecondBlockTitle { get => _SecondBlockTitle; set => _SecondBlockTitle = value; }
        public string SecondBlock2Title { get => _SecondBlock2Title; set => _SecondBlock2Title = value; }

        private string _MainBlockURL;
        private string _SecondBlockURL;
        private string _SecondBlock2URL;

        public string MainBlockURL { get => _MainBlockURL; set => _MainBlockURL = value; }
        public string SecondBlockURL { get => _SecondBlockURL; set => _SecondBlockURL = value; }
        public string SecondBlock2URL { get => _SecondBlock2URL; set => _SecondBlock2URL = value; }

        public launcher_info()
        {
        }
    }
}
