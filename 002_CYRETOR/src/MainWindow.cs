/*
 * Updates a launcher when the window opens: it deletes any leftover launcher.zip in the working
 * folder, ends running processes of the executable it later starts, downloads the archive,
 * extracts it over the working folder with overwrite, then starts that executable and exits. Each
 * stage catches its own exceptions and appends them to log.txt instead of showing them.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Shapes;
using System.Reflection;

namespace CYRETOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once when the type is initialised, with a trailing backslash so file_name can be
        /// appended directly.
        /// </summary>
        private static readonly string path_directory = Directory.GetCurrentDirectory() + "\\";
        private static readonly string file_name = "launcher.zip";
        private static readonly string url_download = "https://files.updates.example/" + file_name;
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                if (File.Exists(path_directory + file_name))
                {
                    File.Delete(path_directory + file_name);
                }
                // Ending these processes first lets extraction overwrite files they hold open.
                foreach (var process in Process.GetProcessesByName("STALKER-RP"))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch { }
                }
                DownloadNewLauncher();
            }
            catch (Exception ex)
            {
                WriteLine("MainWindow " + ex.Message);
            }
        }

        public void DownloadNewLauncher()
        {
            try
            {
                Uri uri = new Uri(url_download);

                using (WebClient wc = new WebClient())
                {
                    // This synchronous probe throws if the URL can't be read, so the catch logs it
                    // and no download starts.
                    wc.OpenRead(uri).Close();
                    wc.DownloadFileAsync(uri, path_directory + file_name);
                    wc.DownloadFileCompleted += LauncherDownloadCompleted;
                }
            }
            catch (Exception ex)
            {
                WriteLine("DownloadNewLauncher " + ex.Message);
            }
        }

        private async void LauncherDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    throw e.Error;
                }
                await Task.Run(() =>
                {
                    // file_name is relative, so it resolves against the current directory, the
                    // same folder path_directory captured.
                    using (ZipArchive archive = ZipFile.OpenRead(file_name))
                    {
                        // The overwrite overload from App.cs replaces existing files and throws on
                        // entries that would land outside the folder.
                        archive.ExtractToDirectory("", true);
                    }
                });
                await Task.Delay(1000);
                Process.Start("STALKER-RP.exe");
                // Exits only after Process.Start returns without throwing.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                WriteLine("LauncherDownloadCompleted " + ex.Message);
            }
        }

        public static void WriteLine(string message)
        {
            // Passing true appends, so the log keeps messages from earlier runs.
            using (StreamWriter writer = new StreamWriter(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\log.txt", true))
            {
                writer.WriteLine("[CYRETOR] : " + message);
            }
        }
    }
}
