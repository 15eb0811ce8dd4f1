using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using App.Strings;

namespace DRADETEC
{
    public partial class ErrorDisplayControl : UserControl
    {
        // กำหนด Dependency Property สำหรับข้อความ
        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register(StringPool.GetString15(), typeof(string), typeof(ErrorDisplayControl),
                new PropertyMetadata(StringPool.GetString1(), OnErrorTextChanged));

        /// <summary>
        /// The wrapper goes through the dependency property, so bindings and direct sets both reach
        /// OnErrorTextChanged.
        /// </summary>
        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        }

        // Event สำหรับแจ้งเตือนผล Copy
        public event EventHandler<bool> CopyStatusChanged;

        public ErrorDisplayControl()
        {
            InitializeComponent();
            // A click anywhere on the control copies the full ErrorText, not just the line under
            // the pointer.
            this.MouseLeftButtonDown += ErrorDisplay_MouseLeftButtonDown;
        }

        // อัปเดต UI เมื่อ Property เปลี่ยน
        private static void OnErrorTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ErrorDisplayControl)d;
            control.UpdateErrorText(e.NewValue as string);
        }

        private void UpdateErrorText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                errorTextBlock.Inlines.Clear();
                return;
            }

            // The text is rebuilt from scratch on each change, so earlier runs never remain.
            errorTextBlock.Inlines.Clear();
            // Empty pieces are kept here and skipped below, so blank lines produce no extra
            // breaks.
            string[] lines = text.Split(new[] { StringPool.GetString4(), StringPool.GetString5() }, StringSplitOptions.None);

            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // The text shown is trimmed, but the matching below uses the untrimmed line,
                    // so leading spaces affect StartsWith.
                    var run = new Run(line.Trim());

                    // The first matching rule wins. A line that fits more than one style gets only
                    // the first.
                    if (line.Contains(StringPool.GetString6()) || line.Contains(StringPool.GetString7()) || line.Contains(StringPool.GetString8()))
                    {
                        run.Foreground = Brushes.IndianRed;
                        run.FontWeight = FontWeights.Bold;
                    }
                    else if (line.StartsWith(StringPool.GetString9()) || line.Contains(StringPool.GetString10()))
                    {
                        run.Foreground = Brushes.LightGray;
                        run.FontStyle = FontStyles.Italic;
                    }
                    else if (line.Contains(StringPool.GetString11()) || line.Contains(StringPool.GetString12()) || line.Contains(StringPool.GetString13()))
                    {
                        run.Foreground = Brushes.LightSkyBlue;
                    }

                    errorTextBlock.Inlines.Add(run);
                    // Every shown line is followed by a break, including the last one.
                    errorTextBlock.Inlines.Add(new LineBreak());
                }
            }
        }

        // Copy ข้อความ
        private void ErrorDisplay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The clipboard can fail, for example when another process holds it open, or when
                // ErrorText is null. Any exception is reported as false rather than thrown.
                Clipboard.SetText(ErrorText);
                CopyStatusChanged?.Invoke(this, true);
            }
            catch
            {
                CopyStatusChanged?.Invoke(this, false);
            }
        }
    }
}
