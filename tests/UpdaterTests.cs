/*
 * Checks that ZipArchiveExtensions.ExtractToDirectory, given true, writes a zip over an existing
 * folder. An entry whose file already exists replaces it, and an entry in a new subfolder creates
 * that folder. The zip lies in the same temporary folder, which is deleted afterwards whether the
 * test passes or fails.
 */
using System.IO;
using System.IO.Compression;
using CYRETOR;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void NewLauncherIsUnpackedOverTheOld()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "sub"));
                File.WriteAllText(Path.Combine(folder, "sub", "launcher.txt"), "old launcher");
                string zipPath = Path.Combine(folder, "launcher.zip");
                // Entry names use '/', and "sub/launcher.txt" names the file written above with
                // "old launcher".
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (string entry in new[] { "sub/launcher.txt", "added/launcher.txt" })
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        {
                            writer.Write("new");
                        }
                    }
                }

                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveExtensions.ExtractToDirectory(zip, folder, true);
                }

                Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "sub", "launcher.txt")));
                // A subfolder that the old launcher did not have is made inside the folder.
                Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "added", "launcher.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
