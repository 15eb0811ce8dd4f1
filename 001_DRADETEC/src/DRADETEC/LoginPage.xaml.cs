/*
 * Runs a login screen whose name and password boxes show placeholder text until focused. A
 * visible-text copy of the password box can be placed in grid row 2 and later folded back into it.
 * The login button runs the request off the UI thread: it sends the typed password with a
 * generated code to "Authenticator", stores the name and the returned password on the shared
 * player info, and hands them to the global login. A five-second notice appears when that login
 * fails or anything throws.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using static App.Strings.StringPool;

namespace DRADETEC
{
    public partial class LoginPage : Page
    {
        /// <summary>
        /// Placeholders double as Tag values, and the focus handlers compare content with Tag to
        /// tell placeholder text from typed text.
        /// </summary>
        private string UsernamePlaceholder = GetString151();
        private string PasswordPlaceholder = GetString152();

        public LoginPage()
        {
            InitializeComponent();

            // The password limit of 64 set below is repeated on the text box built in
            // PasswordBox_GotFocus, so both views accept the same length.
            UsernameBox.MaxLength = 32;
            UsernameBox.Text = UsernamePlaceholder;
            UsernameBox.Tag = UsernamePlaceholder;

            PasswordInput.MaxLength = 64;
            PasswordInput.Tag = PasswordPlaceholder;
            // The password box starts out holding the placeholder itself, shown masked, and
            // PasswordBox_GotFocus2 clears it on focus.
            PasswordInput.Password = PasswordPlaceholder;

            // Below a screen width of 1920 the background fills the window, and the subtitle and
            // margins shrink.
            if (Global.screenWidth < 1920)
            {
                BackgroundImage.Stretch = Stretch.UniformToFill;
                SubtitleText.FontSize = 17;
                ShowPasswordCheck.Margin = new Thickness(310, 26, 0, 15);
                MainGrid.Margin = new Thickness(300, 150, 300, 0);
            }
        }
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs Login on a thread-pool thread so the window keeps responding, which is why
            // every UI access inside Login goes through the dispatcher.
            Task.Run(() => Login());
        }
        private async void Login()
        {
            try
            {
                // The password box belongs to the UI thread, so it is read through the dispatcher.
                string password = Application.Current.Dispatcher.Invoke(() => PasswordInput.Password);
                var parameters = new Dictionary<string, object>
                {
                    {"password", password},
                    {"param", ApiClient.GenerateSecretCode() }
                };
                // The response is read below as dynamic JSON, and its password field is taken from
                // it.
                string response = await ApiClient.SendRequestAsync("Authenticator", parameters);
                
                // If the user never typed a name, UsernameBox still holds the placeholder, and
                // that text is what gets stored as the player name.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PlayerInfo.Instance.PlayerName = UsernameBox.Text;
                    var data = JsonConvert.DeserializeObject<dynamic>(response);
                    PlayerInfo.Instance.PlayerPassword = data.password;
                });
                // The third argument is passed as 0, and a false result shows the failure notice
                // for 5 seconds.
                if (!await Global.LoginPlayer(PlayerInfo.Instance.PlayerName, PlayerInfo.Instance.PlayerPassword, 0))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ShowNotification(GetString155(), 5);
                    });
                }
            }
            catch (Exception e)
            {
                // Failures are written to the log, and the user gets the same notice as for a refused login.
                Global.WriteLine($"{e} | {e.Message}");
                Application.Current.Dispatcher.Invoke(() => ShowNotification(GetString155(), 5));
            }
        }
        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e) // Позволяет делать виден введённый пароль
        {
            // The copy takes the password box's look, size and margin so it sits in the same spot.
            // It also gets the placeholder as Tag, so the shared text-box placeholder handlers
            // work on it.
            TextBox textBox = new TextBox
            {
                Text = PasswordInput.Password,
                Background = PasswordInput.Background,
                Foreground = PasswordInput.Foreground,
                BorderBrush = PasswordInput.BorderBrush,
                BorderThickness = PasswordInput.BorderThickness,
                Padding = PasswordInput.Padding,
                Width = PasswordInput.Width,
                Height = PasswordInput.Height,
                Margin = PasswordInput.Margin,
                MaxLength = 64
            };
            // Hiding the password box rather than removing it lets SavePassCheckBox_Unchecked copy
            // the text back and show it again.
            PasswordInput.Visibility = Visibility.Collapsed;

            textBox.LostFocus += LoginTextBox_LostFocus;
            textBox.GotFocus += LoginTextBox_GotFocus;
            textBox.Tag = PasswordPlaceholder;

            var parentGrid = (Grid)PasswordInput.Parent;
            parentGrid.Children.Add(textBox);
            // Row 2 is the marker that SavePassCheckBox_Unchecked and PasswordBox_GotFocus2 use to
            // find this text box again.
            Grid.SetRow(textBox, 2);
        }
        private void SavePassCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            Grid parentGrid = (Grid)PasswordInput.Parent;

            foreach (var child in parentGrid.Children)
            {
                // Only the first text box in row 2 is taken, and breaking right after Remove stops
                // the loop from enumerating a collection it has just changed.
                if (child is TextBox textBox && Grid.GetRow(textBox) == 2)
                {
                    PasswordInput.Password = textBox.Text;
                    parentGrid.Children.Remove(textBox);
                    break;
                }
            }
            PasswordInput.Visibility = Visibility.Visible;
        }

        private void LoginTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                // Restores the placeholder from Tag when the box is left empty or holds only
                // whitespace.
                textBox.Text = textBox.Tag.ToString();
            }
        }
        private void LoginTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            // Clears the box only while it still shows the placeholder, so typed text survives
            // refocusing.
            if ((string)textBox.Tag == textBox.Text)
            {
                textBox.Text = "";
            }
        }
        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            if (string.IsNullOrWhiteSpace(passwordBox.Password))
            {
                passwordBox.Password = passwordBox.Tag.ToString();
            }
        }
        private void PasswordBox_GotFocus2(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            // Applies the same placeholder rule as the text-box handler, here to the masked
            // password.
            if ((string)passwordBox.Tag == passwordBox.Password)
            {
                passwordBox.Password = "";
            }
            // With the show-password box checked, the first text box in row 2 is emptied as well,
            // whatever it held.
            if (ShowPasswordCheck.IsChecked == true)
            {
                var parentGrid = (Grid)PasswordInput.Parent;
                foreach (var child in parentGrid.Children)
                {
                    if (child is TextBox textBox && Grid.GetRow(textBox) == 2)
                    {
                        textBox.Text = "";
                        return;
                    }
                }
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Global.OnPlayerCloseApp();//Закрыть игру
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => Global.OnPlayerMinimize();//Свернуть окно
        /// <summary>
        /// duration is in seconds. The notice fades in through the page's ShowNotification
        /// storyboard resource, then fades out over half a second and is collapsed when the timer
        /// first fires.
        /// </summary>
        private void ShowNotification(string message, int duration)
        {
            Notification.SetMessage(message);
            Notification.Visibility = Visibility.Visible;
            Storyboard storyboard = (Storyboard)FindResource("ShowNotification");
            storyboard.Begin(Notification);

            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(duration) // Длительность отображения
            };
            timer.Tick += (s, e) =>
            {
                // Анимация исчезновения
                var fadeOutStoryboard = new Storyboard();
                var fadeOutAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath("Opacity"));
                fadeOutStoryboard.Children.Add(fadeOutAnimation);

                fadeOutStoryboard.Completed += (sender, args) => Notification.Visibility = Visibility.Collapsed; // Скрытие элемента после анимации
                fadeOutStoryboard.Begin(Notification);

                // Stopping inside Tick makes the timer fire once; without it the fade-out would
                // repeat every duration seconds.
                timer.Stop(); // Останавливаем таймер

            };

            timer.Start();
        }
        private void Hyperlink_RequestNavigate(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling further before the browser opens.
            e.Handled = true;
            Global.OpenBrowser(GetString153());
        }
    }
}
