// A stand-in for the folder dialog of the Ookii.Dialogs.Wpf package, which no registry here
// serves: only the members that the launcher uses, handing the work on to Windows Forms'
// FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// .NET Framework's FolderBrowserDialog has no title of its own: the description always
        /// shows above the folders, whatever this holds.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }

        /// <summary>
        /// SelectedPath takes the chosen folder only when the dialog returns true.
        /// </summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath, Description = Description })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
