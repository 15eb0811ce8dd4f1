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
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("sub/launcher.txt").Open()))
                    {
                        writer.Write("new");
                    }
                }

                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveExtensions.ExtractToDirectory(zip, folder, true);
                }

                Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "sub", "launcher.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
