/*
 * Checks that RuntimeAssets.EnsureTools copies the four embedded 7-Zip files byte for byte into a
 * fresh folder and rewrites a changed copy on the next call.
 */
using System.IO;
using Xunit;

namespace BrameDex.Tests
{
    public class StartTests
    {
        static byte[] Resource(string name)
        {
            // Resources are named "tools." plus the file name in RuntimeAssets' assembly.
            using (var s = typeof(RuntimeAssets).Assembly.GetManifestResourceStream("tools." + name))
            using (var b = new MemoryStream()) { s.CopyTo(b); return b.ToArray(); }
        }

        [Fact]
        public void EnsureToolsWritesTheFourToolsAndRestoresAChangedOne()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var names = new[] { "7z.exe", "7z.dll", "7-Zip-License.txt", "7-Zip-Readme.txt" };
            Assert.Equal(dir, RuntimeAssets.EnsureTools(dir));
            foreach (var name in names) Assert.Equal(Resource(name), File.ReadAllBytes(Path.Combine(dir, name)));
            File.WriteAllText(Path.Combine(dir, "7z.exe"), "changed");
            RuntimeAssets.EnsureTools(dir);
            Assert.Equal(Resource("7z.exe"), File.ReadAllBytes(Path.Combine(dir, "7z.exe")));
        }
    }
}
