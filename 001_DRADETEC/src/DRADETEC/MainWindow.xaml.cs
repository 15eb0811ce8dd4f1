/*
 * Runs a timed loading screen for the launcher. Construction starts a launcher version check and a
 * server-info request in the background; once the window has loaded, tip text is fetched from the
 * API, parsed into five tips, and StartLoading runs on the UI thread. Two dispatcher timers then
 * share the work: one rotates tips every five seconds and the other fills the progress bar over
 * twenty seconds. When the bar is full, saved credentials are used to log in, or the login page
 * opens. Closing the window hides it to the tray instead of exiting.
 */
using App.Strings;
using Hardcodet.Wpf.TaskbarNotification;
using Launcher;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DRADETEC
{
    public partial class MainWindow : Window
    {
        #region Main launcher
        /// <summary>
        /// Filled by LoadTips on a worker thread and null until then, which is why the timers only
        /// start in StartLoading.
        /// </summary>
        private List<Tip> tips;
        private List<Load> loads;
        /// <summary>
        /// Shared by the timer rotation and the numbered buttons, so a click changes where the
        /// rotation continues from.
        /// </summary>
        private int currentTipIndex;
        private List<Image> thumbnails;
        private DispatcherTimer tipTimer;
        private DispatcherTimer progBarTimer;
        /// <summary>
        /// Read by ProgressTimer_Tick to compute progress from wall-clock time rather than from a
        /// tick count.
        /// </summary>
        private DateTime startTime;
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
            // Overwrites one file at every start, then tries to delete another; any delete error
            // is swallowed so startup continues.
            File.WriteAllText(StringPool.GetString156(), StringPool.GetString1());
            try
            {
                File.Delete(StringPool.GetString157());
            }
            catch { }
            // Started without awaiting, so exceptions from the version check are not observed
            // here.
            Task.Run(CheckLauncherVersionAsync);
            // Six stage labels chosen by UpdateLoadText at one per 20 units of progress: values 0
            // to just under 100 map to indexes 0–4, and exactly 100 maps to index 5.
            loads = new List<Load>()
            {
                 new Load(StringPool.GetString158()),
                 new Load(StringPool.GetString159()),
                 new Load(StringPool.GetString160()),
                 new Load(StringPool.GetString161()),
                 new Load(StringPool.GetString162()),
                 new Load(StringPool.GetString163())
            };
            // Order matches tip indexes 0–4, because ShowTip highlights thumbnails[index].
            thumbnails = new List<Image>() { Thumbnail1, Thumbnail2, Thumbnail3, Thumbnail4, Thumbnail5 };

            tipTimer = new () { Interval = TimeSpan.FromSeconds(5) };
            tipTimer.Tick += NextTip;

            progBarTimer = new () { Interval = TimeSpan.FromMilliseconds(50) };
            progBarTimer.Tick += ProgressTimer_Tick;

            Global.screenWidth = SystemParameters.PrimaryScreenWidth;
            Global.screenHeight = SystemParameters.PrimaryScreenHeight;

            // On a primary screen narrower than 1920 units, the window shrinks to 980x655 and
            // thumbnails, margins and the bar are scaled down to fit.
            if (Global.screenWidth < 1920)
            {
                TextPanel.Margin = new Thickness(0, 0, 0, 0);
                TitleText.Margin = new Thickness(0, 10, 0, 0);
                RootWindow.Width = 980;
                RootWindow.Height = 655;
                Thumbnail1.Height = Thumbnail2.Height = Thumbnail3.Height = Thumbnail4.Height = Thumbnail5.Height = 40;
                Thumbnail1.Width = Thumbnail2.Width = Thumbnail3.Width = Thumbnail4.Width = Thumbnail5.Width = 40;
                DecorImage1.Height = DecorImage2.Height = DecorImage3.Height = DecorImage4.Height = 20;
                BannerImage.Margin = new Thickness(400, 0, 0, 0);
                LoadProgress.Height = 14;
                StatusText.Margin = new Thickness(0, 30, 0, 0);
                WebsiteButton.Width = 160;
            }
            // Closing is cancelled and the window hidden; Close_Click and button2_Click exit
            // through Application.Shutdown instead.
            Closing += HideOnClosing;
            TrayIcon.TrayMouseDoubleClick += OpenAppFromTray;
            Global.WriteLine(StringPool.GetString164());
            // Global.ServerInfo stays unset until this request completes, and NextTip reads its
            // version.
            Task.Run(LoadServerInfo);
        }
        /// <summary>
        /// Fetches the launcher info JSON and stores it globally. On any failure it logs the
        /// message together with s, which still holds its initial value if the request itself
        /// failed. Being async void, callers cannot await it or see its errors.
        /// </summary>
        public async void LoadServerInfo()
        {
            string s = StringPool.GetString202();
            try
            {
                s = await GetStringAsync(Global.ServerAPIs + StringPool.GetString2());

                Global.ServerInfo = JsonConvert.DeserializeObject<launcher_info>(s);
                Global.WriteLine(s);
            }
            catch (Exception ex)
            {
                Global.WriteLine(StringPool.GetString203() + ex.Message + StringPool.GetString204() + s);
            }
        }
        /// <summary>
        /// A new HttpClient is created per call; a non-success status throws, and LoadServerInfo
        /// catches that.
        /// </summary>
        private static async Task<string> GetStringAsync(string url)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                HttpResponseMessage response = await httpClient.GetAsync(url);

                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
        }

        private void HideOnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private async Task CheckLauncherVersionAsync()
        {
            await LauncherVersionCheck.RunAsync();
        }

        /// <summary>
        /// Tips load on a thread-pool thread. Any failure there, network or parsing, shows the
        /// error screen with reason 1, which hides the website button, and the loading sequence
        /// never starts.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await Task.Run(() => LoadTips());
            }
            catch
            {
                ShowErrorScreen(1);
                StatusText.Margin = new Thickness(0, 40, 0, 0);
                StatusText.Text = StringPool.GetString166();
            }
        }

        /// <summary>
        /// Expects the response as '&lt;'-separated fields alternating title and body, with a fixed
        /// prefix added to each title. For example, "A&lt;a&lt;B&lt;b&lt;..." gives (prefix+A, a)
        /// as the first tip. Fewer than ten fields throws IndexOutOfRangeException, which is logged
        /// and rethrown to MainWindow_Loaded; extra fields are ignored.
        /// </summary>
        private async Task LoadTips()
        {
            var parameters = new Dictionary<string, object>()
            {
                { StringPool.GetString182(), ApiClient.GenerateSecretCode() }
            };
            string response = await ApiClient.SendRequestAsync(StringPool.GetString198(), parameters);
            Global.WriteLine(StringPool.GetString199() + response);
            try
            {
                string[] parts = response.Split('<');
                tips = new List<Tip>()
                {
                    new Tip(StringPool.GetString200() + parts[0], parts[1]),
                    new Tip(StringPool.GetString200() + parts[2], parts[3]),
                    new Tip(StringPool.GetString200() + parts[4], parts[5]),
                    new Tip(StringPool.GetString200() + parts[6], parts[7]),
                    new Tip(StringPool.GetString200() + parts[8], parts[9])
                };
            }
            catch (Exception ex)
            {
                Global.WriteLine(StringPool.GetString201() + ex.Message);
                throw;
            }
            // Invoke marshals to the UI thread, since StartLoading touches controls and starts
            // DispatcherTimers.
            Application.Current.Dispatcher.Invoke(StartLoading);
        }

        /// <summary>
        /// Reads the stored name and a base64, DPAPI-protected password from a current-user
        /// registry key. If the key or a value is missing, or decoding or unprotecting fails, both
        /// fields get the same fallback value, which OpenLastScreen treats as no saved credentials.
        /// </summary>
        private void LoadSavedCredentials()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringPool.GetString107()))
                {
                    PlayerInfo.Instance.PlayerName = key.GetValue(Global.RegistryPrefix + StringPool.GetString134()).ToString();
                    PlayerInfo.Instance.PlayerPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(key.GetValue(Global.RegistryPrefix + StringPool.GetString136()).ToString()), null, DataProtectionScope.CurrentUser));
                }
            }
            catch
            {
                PlayerInfo.Instance.PlayerName = StringPool.GetString135();
                PlayerInfo.Instance.PlayerPassword = StringPool.GetString135();
            }
        }
        /// <summary>
        /// Animates the bar from 0 to 100 over 20 s. While it runs, it overrides the values
        /// ProgressTimer_Tick sets; FillBehavior.Stop then releases the property back to that local
        /// value.
        /// </summary>
        private void ProgressBarAnimation()
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = 100,
                Duration = TimeSpan.FromSeconds(20),
                FillBehavior = FillBehavior.Stop
            };
            LoadProgress.BeginAnimation(RangeBase.ValueProperty, animation);
        }
        /// <summary>
        /// For example, 10 s elapsed sets 50. At 20 s or later, both timers stop, so the final
        /// screen opens once.
        /// </summary>
        private void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            TimeSpan elapsed = DateTime.Now - startTime;
            LoadProgress.Value = (elapsed.TotalSeconds / 20.0) * 100;

            if (elapsed.TotalSeconds >= 20)
            {
                tipTimer.Stop();
                progBarTimer.Stop();
                OpenLastScreen();
            }
        }

        /// <summary>
        /// Auto-login is attempted only when both saved values differ from the fallback. A failed
        /// login, or no saved values, opens LoginPage; what a successful login does is left to
        /// Global.LoginPlayer.
        /// </summary>
        private async void OpenLastScreen()
        {
            if (PlayerInfo.Instance.PlayerName != StringPool.GetString135() && PlayerInfo.Instance.PlayerPassword != StringPool.GetString135())
            {
                if (!await Global.LoginPlayer(PlayerInfo.Instance.PlayerName, PlayerInfo.Instance.PlayerPassword))
                {
                    Global.OpenNextPage(new LoginPage());
                }
            }
            else
                Global.OpenNextPage(new LoginPage());
        }
        /// <summary>
        /// Advances every five seconds, wrapping modulo the tip count, so with five tips 4 goes
        /// back to 0.
        /// </summary>
        private void NextTip(object? sender, EventArgs e)
        {
            currentTipIndex = (currentTipIndex + 1) % tips.Count; // Циклическое переключение
            // On reaching the third tip with a server version that differs from the launcher's,
            // loading halts: a zero-length animation cancels the bar animation, and the error
            // screen shows with the website button.
            if (currentTipIndex == 2 && Global.ServerInfo.version != Global.LauncherVersion)
            {
                tipTimer.Stop();
                progBarTimer.Stop();
                LoadProgress.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation()
                {
                    Duration = TimeSpan.FromSeconds(0),
                    FillBehavior = FillBehavior.Stop
                });
                ShowErrorScreen(0);
                return;
            }
            ShowTip(currentTipIndex);
        }

        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLoadText();
        }

        /// <summary>
        /// For example, a value of 45 gives index 2; the result runs from 0 to 5, matching the six
        /// stage labels.
        /// </summary>
        private void UpdateLoadText()
        {
            int loadIndex = (int)(LoadProgress.Value / 20);
            NameText.Text = loads[loadIndex].Name;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        /// <summary>
        /// The button name, with a fixed text removed, must leave a number, so "1" selects index 0;
        /// a non-numeric name would throw FormatException. Restarting the timer gives the chosen
        /// tip a full five seconds.
        /// </summary>
        private void numbers_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                int index = int.Parse(button.Name.Replace(StringPool.GetString167(), StringPool.GetString1())) - 1;
                currentTipIndex = index;
                tipTimer.Stop();
                tipTimer.Start();

                ShowTip(index);
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Every thumbnail is reset to one image before the
        /// selected one is marked, the title and body fade in over half a second, and the step
        /// image is picked by formatting index+1 into a pattern.
        /// </summary>
        private void ShowTip(int index)
        {
            if (index < 0 || index >= tips.Count) return;

            foreach (var thumbnail in thumbnails)
            {
                thumbnail.Source = LoadImage(StringPool.GetString168());
            }

            thumbnails[index].Source = LoadImage(StringPool.GetString169());

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
            TitleText.BeginAnimation(OpacityProperty, fadeIn);
            BodyText.BeginAnimation(OpacityProperty, fadeIn);

            StepImage.Source = LoadImage(string.Format(StringPool.GetString170(), index + 1));

            var tipData = tips[index];
            TitleText.Text = tipData.Title;
            BodyText.Text = tipData.Body;
        }

        /// <summary>
        /// Builds each URI from a fixed prefix plus the image name, creating a new BitmapImage on
        /// every call.
        /// </summary>
        private ImageSource LoadImage(string img)
        {
            return new BitmapImage(new Uri(StringPool.GetString171() + img));
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            Global.OnPlayerCloseApp();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            Global.OnPlayerMinimize();
        }

        private void supportButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(StringPool.GetString172());
        }

        private void MainWindow_Closing2(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Global.OnPlayerCloseApp();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ShowErrorScreen(int reason = 0)
        {
            OverlayRectangle.Visibility = LeftOverlayImage.Visibility = RightOverlayImage.Visibility = StatusText.Visibility = QuitButton.Visibility = Visibility.Visible;
            // Reason 0, the version mismatch from NextTip, shows the website button; any other
            // reason hides it.
            WebsiteButton.Visibility = reason == 0 ? Visibility.Visible : Visibility.Hidden;
        }

        private void TaskbarIcon_Icon_Click(object sender, RoutedEventArgs e)
        {
            Global.openApp();
        }
        /// <summary>
        /// Setting Topmost on and then off brings the window to the front without leaving it pinned
        /// above other windows.
        /// </summary>
        public void ShowFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void OpenAppFromTray(object sender, RoutedEventArgs e)
        {
            ShowFromTray();
        }
        #endregion

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        /// <summary>
        /// ValueChanged is subscribed only here, so stage labels update only once loading starts.
        /// The timers cannot tick before this method returns on the dispatcher, so startTime is set
        /// before the first tick reads it. Credentials are read now, 20 s before OpenLastScreen
        /// uses them.
        /// </summary>
        private void StartLoading()
        {
            LoadProgress.ValueChanged += ProgressBar_ValueChanged;
            ProgressBarAnimation();
            ShowTip(0);
            tipTimer.Start();
            progBarTimer.Start();
            startTime = DateTime.Now;
            LoadSavedCredentials();
        }
    }

    /// <summary>
    /// Title and body of one loading-screen tip, built by LoadTips from the API response.
    /// </summary>
    public class Tip
    {
        private string title;
        private string body;
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        public string Body 
        { 
            get { return body; } 
            set { body = value; }
        }
        public Tip(string title, string body)
        {
            Title = title;
            Body = body;
        }
    }
    /// <summary>
    /// Same title/body shape as Tip, with Title's JSON name fixed for System.Text.Json.
    /// </summary>
    public class Tipson
    {
        private string title;
        private string body;
        [System.Text.Json.Serialization.JsonPropertyName("Title")]
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        public string Body
        {
            get { return body; }
            set { body = value; }
        }
        public Tipson(string title, string body)
        {
            Title = title;
            Body = body;
        }
    }

    /// <summary>
    /// Label for one loading stage, shown in NameText as the progress bar advances.
    /// </summary>
    public class Load
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public Load(string name)
        {
            Name = name;
        }
    }
}
