/*
 * Extracts four embedded resources into a tools folder under local application data, or into the
 * given directory, and returns that folder. A file is rewritten only when it is missing or its
 * hash differs from the embedded copy. New content goes to a uniquely named temp file first and is
 * then swapped in with File.Replace or File.Move. A finally block deletes the temp file if it is
 * still there.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace BrameDex
{
    public static class RuntimeAssets
    {
        public static string EnsureTools(string directory = null)
        {
            var dir = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameDex", "Tools", "7zip-26.03");
            Engine.AssertNoLinks(dir);
            Directory.CreateDirectory(dir);
            foreach (var name in new[] { "7z.exe", "7z.dll", "7-Zip-License.txt", "7-Zip-Readme.txt" })
            {
                var path = Path.Combine(dir, name); Engine.AssertNoLinks(path);
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("tools." + name))
                {
                    if (s == null) throw new IOException("Thiếu tài nguyên launcher: " + name);
                    string expected;
                    using (var sha = SHA256.Create()) { expected = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }
                    // Skipped when Engine.Sha256 of the existing file equals the uppercase,
                    // dash-free hex digest of the resource; the == comparison is case-sensitive.
                    if (File.Exists(path) && Engine.Sha256(path) == expected) continue;
                    // Hashing consumed the resource stream, so it is rewound before copying.
                    s.Position = 0;
                    var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write)) { s.CopyTo(output); output.Flush(true); }
                        // No backup file is kept when an existing file is replaced.
                        if (File.Exists(path)) File.Replace(tmp, path, null);
                        else File.Move(tmp, path);
                    }
                    finally { if (File.Exists(tmp)) File.Delete(tmp); }
                }
            }
            return dir;
        }
    }
}
