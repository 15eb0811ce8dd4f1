/*
 * Shows a message by setting its text, while the hosting page handles visibility and animation.
 */
using System.Windows.Controls;

namespace DRADETEC
{
    public partial class NotificationControl : UserControl
    {
        public NotificationControl()
        {
            InitializeComponent();
        }

        public void SetMessage(string message)
        {
            MessageText.Text = message;
        }
    }
}
