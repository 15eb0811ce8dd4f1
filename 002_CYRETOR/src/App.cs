using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;

namespace CYRETOR
{
    public static class ZipArchiveExtensions
    {
        public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            if (!overwrite)
            {
                archive.ExtractToDirectory(destinationDirectoryName);
                return;
            }

            string destinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryName, ".")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry file in archive.Entries)
            {
                // As ZipFile.ExtractToDirectory does, an entry that would land outside the folder stops the extraction.
                if (!Path.GetFullPath(Path.Combine(destinationDirectoryName, file.FullName)).StartsWith(destinationPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Entry outside the destination folder: " + file.FullName);
                }
                int LengthPath = file.FullName.Length - file.Name.Length;
                string PathExtract = "";
                if (LengthPath > 0)
                {
                    try { PathExtract = file.FullName.Remove(LengthPath); } catch { }
                    Directory.CreateDirectory(Path.Combine(destinationDirectoryName, PathExtract));
                }
                string completeFileName = Path.Combine(destinationDirectoryName, file.FullName);
                if (file.Name == "")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                    continue;
                }
                file.ExtractToFile(completeFileName, true);
            }
        }
    }

    public class App : Application
    {
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            CYRETOR.App app = new CYRETOR.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
