/*
 * Runs the launcher's main page. The constructor reads the game folder and cache version from the
 * current user's registry and fits the layout to narrow screens. It then queries server status
 * over UDP, starts folder creation and a silent login in the background, and loads three promo
 * blocks. The update path (CheckUpdateStatus, then CheckUpdateTask on a pool thread) fetches
 * paired name and hash lists and compares them with local MD5 hashes. It then either downloads
 * missing files and cache media, or, when nothing is outstanding and the cache version matches,
 * cleans the folder and starts the game. FolderPath and PlayerInfo.Instance.CacheVersion are
 * shared between the UI thread and that background work, which reaches the UI through
 * Dispatcher.Invoke.
 */
using Newtonsoft.Json;
using Launcher;
using App.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using Ookii.Dialogs.Wpf;
using Path = System.IO.Path;

namespace DRADETEC
{
    /// <summary>
    /// Логика взаимодействия для LauncherPage.xaml
    /// </summary>
    public partial class LauncherPage : Page
    {

        
        /// <summary>
        /// Root folder of the game files. It comes from the registry or the fallback in the
        /// constructor and is replaced by SelectServer. Background tasks read it when they run, so
        /// a change affects any check started afterwards.
        /// </summary>
        string FolderPath;
        /// <summary>
        /// Three status logos built from pool URIs at construction. ShowServerStatus chooses among
        /// them: LogoRef2 is used in both reply branches, and LogoRef3 only when the status query
        /// fails.
        /// </summary>
        BitmapImage LogoRef = new BitmapImage(new Uri(StringPool.GetString104()));
        BitmapImage LogoRef2 = new BitmapImage(new Uri(StringPool.GetString105()));
        BitmapImage LogoRef3 = new BitmapImage(new Uri(StringPool.GetString106()));

        public LauncherPage()
        {
            // InitializeComponent must run first, because every named element used below, and the
            // ErrorDisplay event, exist only after it.
            InitializeComponent();
            ErrorDisplay.CopyStatusChanged += CopyTextTooltip_CopyStatusChanged;


            // Получаем путь к папке из реестра
            try
            {
                // If the subkey is absent, OpenSubKey returns null and key.GetValue throws. If the
                // folder value is absent, GetValue returns null and ToString throws. Either way
                // the catch sets both defaults. CacheVersion may already have been set on the
                // previous line, but the catch sets it back to 0.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringPool.GetString107()))
                {
                    // No cache version is stored until the first cache download: it then counts as 0.
                    PlayerInfo.Instance.CacheVersion = Convert.ToInt32(key.GetValue(Global.RegistryPrefix + StringPool.GetString108(), 0));
                    FolderPath = key.GetValue(Global.RegistryPrefix + StringPool.GetString109()).ToString();
                }
            }
            catch (Exception ex)
            {
                // The fallback is the working directory plus a pool suffix. Nothing is written to
                // the registry here, so this fallback is rebuilt on every start until SelectServer
                // saves a choice.
                FolderPath = Directory.GetCurrentDirectory() + StringPool.GetString110();
                PlayerInfo.Instance.CacheVersion = 0;
            }

            // Runs after the try/catch so the text box shows whichever folder won, stored or
            // fallback.
            PathText.Text = FolderPath;

            // Below 1920 pixels of width, fixed margins replace the XAML ones and three controls
            // shrink by a factor of 1.2. For example, a 240-wide button becomes 200 wide.
            if (Global.screenWidth < 1920)
            {
                BackgroundImage.Margin = new Thickness(0, 0, 0, 0);
                BackgroundImage.VerticalAlignment = VerticalAlignment.Center;
                ForumButton.Margin = new Thickness(14, 0, 14, 220);
                WebsiteButton.Margin = new Thickness(15, 0, 15, 90);
                SupportButton.Margin = new Thickness(20, 0, 20, 0);
                GuideButton.Margin = new Thickness(20, 0, 20, -90);
                NewsImage1.Margin = new Thickness(60, 0, 0, 260);
                NewsImage2.Margin = new Thickness(156, 0, 0, 260);
                ServerImage.Width = ServerImage.Width / 1.2;
                ServerImage.Height = ServerImage.Height / 1.2;
                ServerImage.Margin = new Thickness(60, 0, 0, 100);
                UpdateButton.Width = UpdateButton.Width / 1.2;
                UpdateButton.Margin = new Thickness(60, 100, 0, 0);
                BrowseButton.Width = BrowseButton.Width / 1.2;
                BrowseButton.Margin = new Thickness(180, 100, 0, 0);
                LogoBackground.Margin = new Thickness(60, 37, 0, 0);
                TitleText.Margin = new Thickness(129, 52, 0, 0);
                SubtitleText.Margin = new Thickness(129, 68, 0, 0);
            }

            // Runs synchronously on the UI thread, so the rest of the constructor waits until the
            // UDP reply arrives or the query fails.
            ShowServerStatus(); // проверка состояние сервера и количество игроков на сервере
            
            // Runs on a thread pool thread, so the directory listing download and the login
            // request do not block construction. FolderPath must already be set at this point,
            // because the task reads it.
            Task.Run(CreateDirectoriesAndLogIn);

            // LoadBlockImages is async void, so the constructor continues while the three images
            // download.
            LoadBlockImages(); //запускаем загрузку текста и картинки для каждого блока
            // Each block is two borders; both halves get hover dimming together.
            AddBlockHover(MainBlockLeftBorder, MainBlockRightBorder, 1);
            AddBlockHover(SecondBlockLeftBorder, SecondBlockRightBorder, 2);
            AddBlockHover(SecondBlock2LeftBorder, SecondBlock2RightBorder, 3);
            // Applied to the folder chosen above. CheckUpdateTask calls the same reset again
            // before every scan.
            FolderPermissions.ResetDirectoryAccess(FolderPath);

        }

        /// <summary>
        /// Handler for ErrorDisplay's copy result. True and false each show their own pool message
        /// for 5 seconds.
        /// </summary>
        private void CopyTextTooltip_CopyStatusChanged(object sender, bool e)
        {
            if (e == true)
            {
                showNotification(StringPool.GetString111(), 5);
                return;
            }
            showNotification(StringPool.GetString112(), 5);
        }

        /// <summary>
        /// Both borders receive enter and leave handlers that act on the pair. The block therefore
        /// dims as a whole whichever half the pointer is over.
        /// </summary>
        private void AddBlockHover(Border RootBorder, Border BackgroundBorder, int type)
        {
            RootBorder.MouseEnter += (s, e) => BlockPreview(RootBorder, BackgroundBorder, true);
            BackgroundBorder.MouseEnter += (s, e) => BlockPreview(RootBorder, BackgroundBorder, true);
            RootBorder.MouseLeave += (s, e) => BlockPreview(RootBorder, BackgroundBorder, false);
            BackgroundBorder.MouseLeave += (s, e) => BlockPreview(RootBorder, BackgroundBorder, false);
        }

        /// <summary>
        /// Marking the event handled stops it from bubbling to parent elements. The sender's
        /// identity picks which ServerInfo URL opens, and a sender that is none of the six borders
        /// does nothing.
        /// </summary>
        private void ButtonPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (sender == MainBlockLeftBorder || sender == MainBlockRightBorder)
            {
                Global.OpenBrowser(Global.ServerInfo.MainBlockURL);
            }
            else if (sender == SecondBlockLeftBorder || sender == SecondBlockRightBorder)
            {
                Global.OpenBrowser(Global.ServerInfo.SecondBlockURL);
            }
            else if (sender == SecondBlock2LeftBorder || sender == SecondBlock2RightBorder)
            {
                Global.OpenBrowser(Global.ServerInfo.SecondBlock2URL);
            }
        }

        /// <summary>
        /// Both borders go to 0.7 opacity while hovered and back to 1 on leave.
        /// </summary>
        private void BlockPreview(Border RootBorder, Border BlockBackground, bool hovered)
        {
            RootBorder.Opacity = hovered == true ? 0.7 : 1;
            BlockBackground.Opacity = hovered == true ? 0.7 : 1;
        }

        /// <summary>
        /// Logs in with the name and password held in PlayerInfo. On failure the page is swapped
        /// through Dispatcher.Invoke, because this method is entered from a thread pool thread
        /// rather than the UI thread.
        /// </summary>
        private async void HiddenLogIn()
        { 
            //скрытый вход в аккаунт, если не удался, то переходим на страницу входа
            if (!await Global.LoginPlayer(PlayerInfo.Instance.PlayerName, PlayerInfo.Instance.PlayerPassword, 1))
            {
                Dispatcher.Invoke(() => Global.OpenNextPage(new LoginPage()));
            }

        }


        /// <summary>
        /// Opens a folder picker that starts at the current FolderPath. Cancelling leaves the path,
        /// the registry and the files untouched.
        /// </summary>
        private void SelectServer(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            VistaFolderBrowserDialog folderBrowser = new VistaFolderBrowserDialog
            {
                SelectedPath = FolderPath,
                Description = StringPool.GetString113(),
                UseDescriptionForTitle = true
            };
            bool? result = folderBrowser.ShowDialog();
            if (result == true)
            {
                PathText.Text = folderBrowser.SelectedPath;
                // Writes under the same value name the constructor reads, so the choice persists
                // across launches.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringPool.GetString107()))
                {
                    key.SetValue(Global.RegistryPrefix + StringPool.GetString109(), folderBrowser.SelectedPath);
                }
                // FolderPath is updated before the check starts, because CheckUpdateTask reads the
                // field when it runs.
                FolderPath = folderBrowser.SelectedPath;

                // isOnline is false, so CheckUpdateTask cannot take the launch branch. It only
                // verifies and downloads game files and cache media for the new folder.
                CheckUpdateStatus(false);
            }
        }

        /// <summary>
        /// The three blocks load one after another. Each await resumes on the UI thread, so brushes
        /// and titles are assigned there. When a download fails, LoadBitmapAsync returns null: that
        /// block gets no image, but its title is still set.
        /// </summary>
        private async void LoadBlockImages()
        {
            MainBlockImageBrush.ImageSource = await LoadBitmapAsync(Global.ServerInfo.MainBlock);
            MainBlockTitle.Text = Global.ServerInfo.MainBlockTitle;

            SecondBlockImageBrush.ImageSource = await LoadBitmapAsync(Global.ServerInfo.SecondBlock);
            SecondBlockTitle.Text = Global.ServerInfo.SecondBlockTitle;

            SecondBlock2ImageBrush.ImageSource = await LoadBitmapAsync(Global.ServerInfo.SecondBlock2);
            SecondBlock2Title.Text = Global.ServerInfo.SecondBlock2Title;
        }

        /// <summary>
        /// Uses a new HttpClient per call. A non-success status throws inside the try, so every
        /// failure, network or HTTP, ends as a logged null.
        /// </summary>
        private static async Task<BitmapImage> LoadBitmapAsync(string url)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    response.EnsureSuccessStatusCode();
                    var stream = await response.Content.ReadAsStreamAsync();

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = stream;
                    // OnLoad decodes the whole stream during EndInit, so the bitmap does not
                    // depend on the response stream after the using block closes the client.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    // A frozen bitmap can be handed to another thread; the brush assignment
                    // depends on this when the await resumes.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                Global.WriteLine(StringPool.GetString195() + url + StringPool.GetString124() + ex.Message);
                return null;
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            ShowContent();
        }

        private void InfoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideContent();
        }

        /// <summary>
        /// Makes the overlay visible, then animates the dim layer to 0.7 and the panel to full
        /// opacity and scale over 0.3 s with an elastic ease. The cast requires OverlayBorder2's
        /// RenderTransform to be a ScaleTransform; otherwise it throws InvalidCastException.
        /// </summary>
        private async void ShowContent()
        {
            ContentGrid.Visibility = Visibility.Visible;
            OverlayBorder2.Visibility = Visibility.Visible;

            var overlayAnimation = new DoubleAnimation(0.7, TimeSpan.FromSeconds(0.3));
            OverlayBorder1.BeginAnimation(UIElement.OpacityProperty, overlayAnimation);

            var panelAnimation = new DoubleAnimation(1, TimeSpan.FromSeconds(0.3));
            OverlayBorder2.BeginAnimation(UIElement.OpacityProperty, panelAnimation);

            var scaleAnimation = new DoubleAnimation(1, TimeSpan.FromSeconds(0.3))
            {
                EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 4 }
            };
            var scale = (ScaleTransform)OverlayBorder2.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

            // Waits the same 300 ms as the animations, so clicks are not accepted until the panel
            // has finished growing.
            await Task.Delay(300);

            ContentGrid.IsHitTestVisible = true;
        }

        /// <summary>
        /// Reverses ShowContent. Hit testing is switched off first, so the panel ignores clicks
        /// while it fades out.
        /// </summary>
        private async void HideContent()
        {
            ContentGrid.IsHitTestVisible = false;

            var overlayAnimation = new DoubleAnimation(0, TimeSpan.FromSeconds(0.3));
            OverlayBorder1.BeginAnimation(UIElement.OpacityProperty, overlayAnimation);

            var panelAnimation = new DoubleAnimation(0, TimeSpan.FromSeconds(0.3));
            OverlayBorder2.BeginAnimation(UIElement.OpacityProperty, panelAnimation);

            var scaleAnimation = new DoubleAnimation(0.9, TimeSpan.FromSeconds(0.3))
            {
                EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 4 }
            };
            var scale = (ScaleTransform)OverlayBorder2.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

            // After the 0.3 s animations end, the grid collapses. The end values (opacity 0, scale
            // 0.9) are also written as local values, matching the starting state ShowContent
            // expects.
            await Task.Delay(300);

            ContentGrid.Visibility = Visibility.Collapsed;
            OverlayBorder2.Visibility = Visibility.Collapsed;
            OverlayBorder1.Opacity = 0;
            OverlayBorder2.Opacity = 0;
            scale.ScaleX = 0.9;
            scale.ScaleY = 0.9;
        }

        /// <summary>
        /// Builds the status query from GlobalInfo's IP and port. ushort.Parse runs before the try,
        /// so a non-numeric port, or one outside 0 to 65535, throws to the caller instead of
        /// reaching the catch.
        /// </summary>
        private void ShowServerStatus()
        {
            var statusQuery = new UdpStatusQuery(GlobalInfo.Instance.ServerIP, ushort.Parse(GlobalInfo.Instance.ServerPort), 'i', false);
            try
            {
                var result = statusQuery.ReceiveStatus(true); //request для просмотра количество игроков на сервере

                // If the reply field contains the pool substring, two logos are shown; otherwise
                // only LogoRef2 is shown.
                if (result[StringPool.GetString66()].Contains(StringPool.GetString132()))
                {
                    NewsImage1.Source = LogoRef;
                    NewsImage1.Visibility = Visibility.Visible;

                    NewsImage2.Source = LogoRef2;
                    NewsImage2.Visibility = Visibility.Visible;
                }

                else
                {
                    NewsImage1.Source = LogoRef2;
                    NewsImage1.Visibility = Visibility.Visible;
                }


                // Reached only when the reply parsed. A missing key throws, and the catch shows
                // the failure text and LogoRef3 instead.
                StatusRun.Text = result[StringPool.GetString64()];
            }
            catch
            {
                StatusRun.Text = StringPool.GetString133();
                NewsImage1.Source = LogoRef3;
                NewsImage1.Visibility = Visibility.Visible;

                return;
            }

        }
      /// <summary>
      /// Writes the same pool value into both stored credential entries and into PlayerInfo, then
      /// moves to LoginPage. The next silent login will therefore use that value rather than the
      /// previous account.
      /// </summary>
      private void RegistrationBTN_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringPool.GetString107()))
            {
                key.SetValue(Global.RegistryPrefix + StringPool.GetString134(), StringPool.GetString135());
                key.SetValue(Global.RegistryPrefix + StringPool.GetString136(), StringPool.GetString135());
            }
            PlayerInfo.Instance.PlayerName = PlayerInfo.Instance.PlayerPassword = StringPool.GetString135();
            Global.OpenNextPage(new LoginPage());
        }


        /// <summary>
        /// ex must not be null, because its message and full text both go into the formatted error.
        /// errorVisibility lets ReportErrorButton fill the text while keeping the overlay hidden.
        /// </summary>
        private void showErrors(string message, int errorCode, Exception ex, Visibility errorVisibility = Visibility.Visible)
        {
            ErrorCodeText.Text = StringPool.GetString137() + errorCode.ToString();
            ErrorDisplay.ErrorText = string.Format(StringPool.GetString138(), message, ex.Message, ex);
            ErrorBorder.Visibility = ErrorOverlayBorder.Visibility = errorVisibility;
        }

        /// <summary>
        /// Starts the pool storyboard on the bar, then arms a one-shot DispatcherTimer. On its
        /// first tick the timer fades the bar out over 0.5 s and stops itself. For example, with
        /// seconds = 5 the fade starts at 5 s and the bar is hidden at 5.5 s.
        /// </summary>
        private void showNotification(string message, int seconds)
        {
            NotificationBar.SetMessage(message);
            NotificationBar.Visibility = Visibility.Visible;
            ((Storyboard)FindResource(StringPool.GetString139())).Begin(NotificationBar);

            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };
            timer.Tick += (s, e) =>
            {
                Storyboard fadeOutStoryboard = new Storyboard();
                DoubleAnimation fadeOutAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath(StringPool.GetString193()));
                fadeOutStoryboard.Children.Add(fadeOutAnimation);
                // Visibility is changed only after the fade completes, so the bar stays visible
                // while its opacity drops.
                fadeOutStoryboard.Completed += (s2, e2) =>
                {
                    NotificationBar.Visibility = Visibility.Hidden;
                };
                fadeOutStoryboard.Begin(NotificationBar);

                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Called through Task.Run, so it runs on a thread pool thread. The task from
        /// CreateDirectoriesAsync is not awaited, so HiddenLogIn starts while folders are still
        /// being created.
        /// </summary>
        private void CreateDirectoriesAndLogIn()
        {
            CreateDirectoriesAsync();
            HiddenLogIn();
        }

        /// <summary>
        /// Downloads a newline-separated list of relative directories. Splitting on both '\n' and
        /// '\r' with RemoveEmptyEntries keeps CRLF endings from producing blank entries. Any
        /// exception, network or path, is logged and ends the whole loop, so entries after a
        /// failing one are not processed.
        /// </summary>
        private async Task CreateDirectoriesAsync()
        {
            await Task.Run(() =>
            { 
                try
                {
                    using (var client = new WebClient())
                    {
                        string fileNamesList = client.DownloadString(Global.ServerAPI + StringPool.GetString143());
                        var fileList = new List<string>(fileNamesList.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));

                        foreach (var fileName in fileList)
                        {
                            // Lines made only of spaces survive RemoveEmptyEntries, so they are
                            // skipped here.
                            if (string.IsNullOrWhiteSpace(fileName)) continue;
                            // Entries that resolve outside FolderPath, for example through ".."
                            // segments, are skipped without creating anything.
                            if (!IsInsideFolder(FolderPath, FolderPath + StringPool.GetString11() + fileName)) continue;

                            if (!Directory.Exists(FolderPath + StringPool.GetString11() + fileName))
                            {
                                Directory.CreateDirectory(FolderPath + StringPool.GetString11() + fileName);
                                Global.WriteLine(StringPool.GetString144() + FolderPath + StringPool.GetString11() + fileName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Global.WriteLine(StringPool.GetString145() + ex.Message);
                }
            });
        }



        /// <summary>
        /// Shows the progress elements with status text type 1, then runs the check off the UI
        /// thread. Exceptions from CheckUpdateTask are handled here, such as a failed list download
        /// or unequal list lengths: they are logged, the progress is hidden and error 103 is shown.
        /// </summary>
        private async Task CheckUpdateStatus(bool isOnline = true)
        {
            changeState(ProgressState.Active, 1);

            try
            {
                // Task.Run with an async lambda unwraps the inner task. The await therefore covers
                // all of CheckUpdateTask, including the part after its first await.
                await Task.Run(() => CheckUpdateTask(isOnline));
            }
            catch (Exception ex)
            {
                Global.WriteLine(string.Format(StringPool.GetString194(), ex, ex.Message));
                changeState(ProgressState.Inactive);
                showErrors(StringPool.GetString141(), 103, ex);
            }
        }
      /// <summary>
      /// Builds seven executable paths under the working directory and installs them on a thread
      /// pool thread. The returned bool is discarded.
      /// </summary>
      private void step0(object sender, RoutedEventArgs e)
        {
            var clientList = new List<string>
            {
                Directory.GetCurrentDirectory() + StringPool.GetString114(),
                Directory.GetCurrentDirectory() + StringPool.GetString115(),
                Directory.GetCurrentDirectory() + StringPool.GetString116(),
                Directory.GetCurrentDirectory() + StringPool.GetString117(),
                Directory.GetCurrentDirectory() + StringPool.GetString118(),
                Directory.GetCurrentDirectory() + StringPool.GetString119(),
                Directory.GetCurrentDirectory() + StringPool.GetString120()
            };

            _ = Task.Run(() => InstallFiles(clientList));
        }

        /// <summary>
        /// Runs each file through the shell one at a time, waiting for it to exit before starting
        /// the next. A non-zero exit code or a start failure is logged and the loop moves on. The
        /// single return gives true after the loop, whatever the individual outcomes.
        /// </summary>
        public bool InstallFiles(List<string> filePaths)
        {
            foreach (string filePath in filePaths)
            {
                try
                {
                    // The using declaration disposes each Process at the end of its own iteration.
                    using var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = filePath,
                            UseShellExecute = true,
                            CreateNoWindow = true
                        }
                    };

                    Global.WriteLine(StringPool.GetString121() + Path.GetFileName(filePath));
                    process.Start();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        Global.WriteLine(string.Format(StringPool.GetString122(), filePath, process.ExitCode));
                    }
                }
                catch (Exception ex)
                {
                    Global.WriteLine(StringPool.GetString123() + filePath + StringPool.GetString124() + ex.Message);
                }
            }

            return true;
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Default isOnline is true, the only caller that can reach the launch branch of
            // CheckUpdateTask.
            CheckUpdateStatus();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Global.OnPlayerMinimize();
        }

        private void ReportErrorButton_Click(object sender, RoutedEventArgs e)
        {
            // Fills the error text with code 0 while leaving the overlay hidden, because
            // Visibility.Hidden is passed in.
            showErrors(StringPool.GetString1(), 0, new Exception(StringPool.GetString1()), Visibility.Hidden);
        }

        private void SinglePlayerButton_Click(object sender, RoutedEventArgs e)
        {
            // isOnline false: this only verifies and downloads, and never starts the game.
            CheckUpdateStatus(false);
        }

        private void RepeatedLoadingButton_Click(object sender, RoutedEventArgs e)
        {
            Global.OpenBrowser(StringPool.GetString125());
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            Global.OpenBrowser(StringPool.GetString126());
        }

        private void NotUpdatingButton_Click(object sender, RoutedEventArgs e)
        {
            Global.OpenBrowser(StringPool.GetString127());
        }

        private void report_Bug_fix_Click(object sender, RoutedEventArgs e)
        {
            Global.OpenBrowser(StringPool.GetString128());
        }

        /// <summary>
        /// Type 0 and 1 pick a status text; any other type leaves the text as it is. Active shows
        /// the five progress elements, and any other state sets them to Hidden, which keeps their
        /// layout space.
        /// </summary>
        private void changeState(ProgressState state, int type = 0)
        {
            switch (type)
            {
                case 0:
                    StatusText.Text = StringPool.GetString130();
                    break;
                case 1: 
                    StatusText.Text = StringPool.GetString131();
                    break;
            }

            ProgressImage.Visibility = ProgressBar.Visibility = ProgressIcon.Visibility = StatusText.Visibility = ProgressText.Visibility = (state == ProgressState.Active) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// The trailing separator makes Uri treat basePath as a directory; without it,
        /// MakeRelativeUri would resolve against its parent. Example: C:\Game and C:\Game\data\a
        /// b.txt give "data/a%20b.txt". The Replace and Unescape steps turn this into "data\a
        /// b.txt".
        /// </summary>
        private static string GetRelativePath(string basePath, string path)
        {
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath = basePath + Path.DirectorySeparatorChar.ToString();
            }

            Uri baseUri = new Uri(basePath);
            Uri pathUri = new Uri(path);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(pathUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// GetFullPath collapses ".." segments before the prefix test. The base is trimmed and
        /// given exactly one separator, so C:\Game does not match C:\GameOther\x. Example:
        /// C:\Game\..\x becomes C:\x and returns false. The folder itself, without a trailing
        /// separator, also returns false. Case is ignored, as on Windows paths.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes the file contents with MD5. BitConverter yields uppercase hex; CheckUpdateTask
        /// lowercases both sides before comparing, so case does not matter.
        /// </summary>
        private string GetHashFromFile(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            {
                using (MD5 md5 = MD5.Create())
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace(StringPool.GetString0(), string.Empty);
                }
            }
        }


        private async Task CheckUpdateTask(bool isOnline = true)
        {
            // Access on FolderPath is reset and then set before any file is read, hashed or
            // deleted below.
            FolderPermissions.ResetDirectoryAccess(FolderPath);
            FolderPermissions.SetDirectoryAccess(FolderPath, true);

            // ServicePointManager is process-wide, so this TLS choice also applies to every later
            // WebClient request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            using (var client = new WebClient())
            {
                // Line i of the name list pairs with line i of the hash list; the code depends on
                // this positional pairing.
                var FileNames = await client.DownloadStringTaskAsync(Global.ServerAPI + StringPool.GetString205());
                var FileHashes = await client.DownloadStringTaskAsync(Global.ServerAPI + StringPool.GetString206());

                var nameList = FileNames.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var hashList = FileHashes.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                // Pairing by index needs equal counts. A mismatch throws, and CheckUpdateStatus
                // reports it as error 103.
                if (nameList.Count != hashList.Count)
                {
                    throw new InvalidDataException(string.Format(StringPool.GetString207(), nameList.Count, hashList.Count));

                }
                else
                {
                    var localFiles = Directory.GetFiles(FolderPath, StringPool.GetString208(), SearchOption.AllDirectories)
                                                     .Select(path => GetRelativePath(FolderPath, path))
                                                     .ToList();
                    var needDownload = new List<string>();

                    // A file is queued when it is missing locally or its hash differs. Example:
                    // server hash "ab12…" and local "AB12…" match after ToLower and are not
                    // queued.
                    for (int i = 0; i < nameList.Count; i++)
                    {
                        string name = nameList[i].Trim();
                        string hash = hashList[i].Trim();

                        // The loop runs on a thread pool thread, so every UI update goes through
                        // Dispatcher.Invoke.
                        Dispatcher.Invoke(() => ProgressText.Text = Path.GetFileName(name) ?? StringPool.GetString1());

                        string localPath = Path.Combine(FolderPath, name);

                        if (!File.Exists(localPath))
                        {
                            needDownload.Add(name);
                            continue;
                        }

                        else if (GetHashFromFile(localPath).ToLower() != hash.ToLower())
                        {

                            needDownload.Add(name);
                            Global.WriteLine(StringPool.GetString209() + name + StringPool.GetString210() + hash + StringPool.GetString210() + localPath);
                        }
                    }
                    Global.WriteLine(StringPool.GetString211());


                    // Launch needs all three conditions together. Example: no files queued but a
                    // stored cache version of 3 against a server version of 4 sends control to the
                    // else branch. That call updates the cache, stores 4 and returns without
                    // launching, so a second update is needed to start the game.
                    if (isOnline == true && needDownload.Count == 0 && PlayerInfo.Instance.CacheVersion == Global.ServerInfo.cache_version)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            ProgressText.Text = StringPool.GetString1();
                            StatusText.Text = StringPool.GetString187();
                        });
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringPool.GetString107()))
                        {
                            // This value name carries no RegistryPrefix, unlike the other values
                            // this page writes.
                            key.SetValue(StringPool.GetString212(), FolderPath + StringPool.GetString213());
                        }

                        // Any running process with either pool name is killed before files are
                        // deleted. Each kill waits up to 200 ms. Processes that already exited or
                        // cannot be killed are ignored.
                        var processNames = new[] { StringPool.GetString129(), StringPool.GetString214() };
                        var processes = processNames.SelectMany(Process.GetProcessesByName);

                        foreach (var process in processes)
                        {
                            try
                            {
                                process.Kill();
                                process.WaitForExit(200);
                            }
                            catch
                            {
                                // Игнорируем ошибки, если процесс уже завершён или доступ запрещен
                            }
                        }



                        // Deletes each matched file whose extension is none of the three pool
                        // extensions and whose relative path is absent from nameList. The relative
                        // path is FolderPath's prefix removed and separators swapped via pool
                        // strings. nameList.Contains uses exact, case-sensitive string equality.
                        var files = Directory.GetFiles(FolderPath, StringPool.GetString215(), SearchOption.AllDirectories);

                        foreach (var file in files)
                        {
                            var filename = Path.GetFileName(file);
                            if (Path.GetExtension(file) != StringPool.GetString25() && Path.GetExtension(file) != StringPool.GetString26() && Path.GetExtension(file) != StringPool.GetString27() && !nameList.Contains(file.Replace(FolderPath + StringPool.GetString11(), StringPool.GetString1()).Replace(StringPool.GetString11(), StringPool.GetString12())))
                            {

                                File.Delete(file);
                                Global.WriteLine(StringPool.GetString216() + file.Replace(FolderPath + StringPool.GetString11(), StringPool.GetString1()).Replace(StringPool.GetString11(), StringPool.GetString12()) + StringPool.GetString217());
                            }
                        }

                        // Progress is hidden before the API request, so the UI no longer shows
                        // activity while the launch request runs.
                        Dispatcher.Invoke(() => changeState(ProgressState.Inactive));

                        // The request carries the player name, a generated code and the volume
                        // serial number. The response is parsed as JSON and one field is read into
                        // tempFolder.
                        var data = new Dictionary<string, object>
                        {
                            { StringPool.GetString218(), PlayerInfo.Instance.PlayerName },
                            {  StringPool.GetString182(), ApiClient.GenerateSecretCode() },
                            {StringPool.GetString219(), HardwareIdentifier.GetVolumeSerialNumber() },
                        };
                        Global.WriteLine(PlayerInfo.Instance.PlayerName + StringPool.GetString210() + HardwareIdentifier.GetVolumeSerialNumber());
                        var jsonString = await ApiClient.SendRequestAsync(StringPool.GetString220(), data);
                        string tempFolder = StringPool.GetString221();

                        try
                        {
                            dynamic result = JsonConvert.DeserializeObject<object>(jsonString);

                            tempFolder = result[StringPool.GetString184()];

                            Global.WriteLine(StringPool.GetString222() + tempFolder);
                        }
                        catch (Exception ex)
                        {
                            // A parse or field failure shows error 102. Execution still continues
                            // to the game launch below.
                            Dispatcher.Invoke(() => showErrors(StringPool.GetString190(), 102, ex));

                        }
                        // Starts the game executable under FolderPath. Its arguments are the
                        // server IP, port and player name joined by pool separators. WatchGameExit
                        // then checks in the background that the process stays alive.
                        Process.Start(FolderPath + StringPool.GetString223(), GlobalInfo.Instance.ServerIP + StringPool.GetString48() + GlobalInfo.Instance.ServerPort + StringPool.GetString224() + PlayerInfo.Instance.PlayerName);
                        _ = Task.Run(WatchGameExit);
                    }
                    else
                    {
                        // Reached when launch is not allowed or something is outstanding. Each
                        // queued file downloads sequentially, and targets outside FolderPath are
                        // skipped. A failed file shows error 101, and the loop continues with the
                        // next.
                        FolderPermissions.ResetDirectoryAccess(FolderPath);
                        Dispatcher.Invoke(() => changeState(ProgressState.Active));
                        if (needDownload.Count > 0)
                        {
                            foreach (var file in needDownload)
                            {
                                try
                                {
                                    string targetPath = FolderPath + StringPool.GetString11() + file;
                                    if (!IsInsideFolder(FolderPath, targetPath)) continue;
                                    Dispatcher.Invoke(() => ProgressText.Text = Path.GetFileName(file) ?? StringPool.GetString1());
                                    await client.DownloadFileTaskAsync(StringPool.GetString225() + file, targetPath);
                                }
                                catch (Exception ex)
                                {
                                    Dispatcher.Invoke(() => showErrors(StringPool.GetString191(), 101, ex));
                                }
                            }
                            Dispatcher.Invoke(() => changeState(ProgressState.Inactive));
                            Global.ShowPlayerAlert(StringPool.GetString23(), StringPool.GetString226(), Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                        }
                        // The list is emptied so it can be reused as the queue of missing cache
                        // media below.
                        needDownload.Clear();


                        //если версия кеша обновилась, то запускаем скачивание кеша
                        if (PlayerInfo.Instance.CacheVersion != Global.ServerInfo.cache_version)
                        {
                            try
                            {
                                var fileCache = await client.DownloadStringTaskAsync(GlobalInfo.Instance.ServerAPI + StringPool.GetString227());
                                var media = JsonConvert.DeserializeObject<List<CacheHashItem>>(fileCache);

                                string mediaFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), StringPool.GetString228(), StringPool.GetString58(), StringPool.GetString229(), GlobalInfo.Instance.ServerIP + StringPool.GetString230() + GlobalInfo.Instance.ServerPort);

                                if (!Directory.Exists(mediaFolder))
                                {
                                    Directory.CreateDirectory(mediaFolder);
                                }

                                Dispatcher.Invoke(() => StatusText.Text = StringPool.GetString188());
                                int i = 0;

                                // Items are only checked for existence here, in parallel.
                                // needDownload is a plain List, hence the lock around Add.
                                // Dispatcher.Invoke blocks each worker until the UI thread applies
                                // the text. The shown count reads the shared i, so it may run
                                // ahead of the item just counted.
                                Parallel.ForEach(media, item =>
                                {
                                    Interlocked.Increment(ref i);
                                    Dispatcher.Invoke(() => ProgressText.Text = string.Format(StringPool.GetString192(), i, media.Count));

                                    // Leading backslashes are trimmed, because Path.Combine would
                                    // otherwise treat the name as rooted and discard mediaFolder.
                                    string filePath = Path.Combine(mediaFolder, item.FileName.TrimStart('\\'));

                                    if (!File.Exists(filePath))
                                    {
                                        lock (needDownload)
                                        {
                                            needDownload.Add(item.FileName);
                                        }
                                    }
                                });

                                Dispatcher.Invoke(() => StatusText.Text = StringPool.GetString189());

                                // The counter is reused for the sequential download phase. For
                                // example, 3 missing items show 1 of 3, 2 of 3 and then 3 of 3.
                                i = 0;

                                if (needDownload.Count > 0)
                                {
                                    foreach (var file in needDownload)
                                    {
                                        i += 1;

                                        Dispatcher.Invoke(() => ProgressText.Text = string.Format(StringPool.GetString192(), i, needDownload.Count));

                                        string cachePath = mediaFolder + StringPool.GetString11() + file;
                                        if (!IsInsideFolder(mediaFolder, cachePath)) continue;

                                        // Downloads go one at a time from ServerCache plus the
                                        // item name. An exception here skips straight to the
                                        // catch, leaving the stored cache version unchanged.
                                        await client.DownloadFileTaskAsync(GlobalInfo.Instance.ServerCache + file, cachePath);
                                    }
                                }

                                Dispatcher.Invoke(() => changeState(ProgressState.Inactive));

                                // The new cache version is stored in the registry and in
                                // PlayerInfo only after every missing item has downloaded. After a
                                // failure, the next check retries the cache.
                                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringPool.GetString107()))
                                {
                                    key.SetValue(Global.RegistryPrefix + StringPool.GetString108(), Global.ServerInfo.cache_version);
                                }
                                PlayerInfo.Instance.CacheVersion = Global.ServerInfo.cache_version;
                                needDownload.Clear();

                            }
                            catch (Exception ex)
                            {
                                // Any failure in the cache phase, from the index download through
                                // the file downloads, shows error 100.
                                Dispatcher.Invoke(() => showErrors(StringPool.GetString141(), 100, ex));
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread, so its sleeps never block the UI. After a 5 s head start
        /// it polls once per second for up to 20 s. If no process with the pool name is found in
        /// that window, error 105 is shown. Example: the game closes at 8 s and is caught by the
        /// next poll. If it is still running at about 25 s, the method returns without a message.
        /// </summary>
        private void WatchGameExit()
        {
            try
            {
                Thread.Sleep(5000);

                var startTime = DateTime.Now;
                bool gameExited = false;

                while ((DateTime.Now - startTime).TotalSeconds < 20)
                {
                    var processes = Process.GetProcessesByName(StringPool.GetString129());

                    if (processes.Length == 0)
                    {
                        gameExited = true;
                        break;
                    }

                    Thread.Sleep(1000);
                }

                if (gameExited)
                {
                    this.Dispatcher.Invoke(() => showErrors(StringPool.GetString141(), 105, new Exception(StringPool.GetString142())));
                    
                }
            }
            catch (Exception ex)
            {
                // Errors from the process queries also surface as error 105, with the caught
                // exception attached.
                this.Dispatcher.Invoke(() => showErrors(StringPool.GetString141(), 105, ex));

            }

        }

        /// <summary>
        /// Used only by changeState: Active shows the progress elements, and Inactive hides them.
        /// </summary>
        private enum ProgressState
        {
            Active = 0,
            Inactive = 1,
        }
    }
}
