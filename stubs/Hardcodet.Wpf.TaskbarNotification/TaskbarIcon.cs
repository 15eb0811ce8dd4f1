// A stand-in for the tray icon of the Hardcodet.NotifyIcon.Wpf package, which no registry here
// serves: only the members that the launcher uses, handing the work on to Windows Forms' NotifyIcon.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info,
        Error
    }

    /// <summary>
    /// The element takes no room in its window: it only holds the tray icon and its context menu.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent =
            EventManager.RegisterRoutedEvent(nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private readonly NotifyIcon notifyIcon;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Visible = true };
            notifyIcon.MouseDoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            notifyIcon.MouseUp += NotifyIcon_MouseUp;
            // The icon would stay in the tray after the program ends unless it is removed.
            Dispatcher.ShutdownStarted += (s, e) => Dispose();
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add => AddHandler(TrayMouseDoubleClickEvent, value);
            remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(5000, title, message, symbol == BalloonIcon.Error ? ToolTipIcon.Error : ToolTipIcon.Info);
        }

        private void NotifyIcon_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || ContextMenu == null) return;

            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
