using System.Windows;

namespace DRADETEC
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Only the OK and Cancel handlers set this. It stays null if the window is closed another
        /// way.
        /// </summary>
        public bool? DialogResultValue { get; private set; }

        public CustomMessageBox(string message)
        {
            InitializeComponent();
            messageText.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResultValue = true;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResultValue = false;
            Close();
        }

        /// <summary>
        /// `new` hides Window.Show. The value returned is ShowDialog's result, not
        /// DialogResultValue.
        /// </summary>
        public static new bool? Show(string message)
        {
            CustomMessageBox msgBox = new CustomMessageBox(message);
            return msgBox.ShowDialog();
        }
    }
}
