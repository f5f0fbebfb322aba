// Stand-in for 7-Zip's 7z.exe: the two commands that BrameDex's Engine runs on a RAR package, read through SharpCompress.
//   7z l -slt -ba -p- -sccUTF-8 -- "<archive>"     one block of "Key = Value" lines an entry (UTF-8), a blank line between blocks
//   7z x -so -spd -p- -y -- "<archive>" "<path>"   that entry's bytes on standard output
// A failure exits non-zero with its reason on standard error. A Windows release ships the real 7-Zip 26.03 under the same names.
using System;
using System.IO;
using System.Linq;
using System.Text;
using SharpCompress.Archives.Rar;

namespace SevenZipStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // Switches other than the command, -slt and -so are ignored here; 7-Zip applies
                // each one and refuses unknown switches with exit code 7.
                var names = args.SkipWhile(a => a != "--").Skip(1).ToArray();
                if (args.Length > 0 && args[0] == "l" && args.Contains("-slt") && names.Length == 1) { List(names[0]); return 0; }
                if (args.Length > 0 && args[0] == "x" && args.Contains("-so") && names.Length == 2) { Extract(names[0], names[1]); return 0; }
                return Fail(7, "Command line error: use l -slt -- <archive> or x -so -- <archive> <path>");
            }
            catch (Exception ex) { return Fail(2, ex.Message); }
        }

        static int Fail(int code, string reason) { Console.Error.WriteLine("ERROR: " + reason); return code; }
        static char Flag(bool value) { return value ? '+' : '-'; }

        static void List(string archive)
        {
            var text = new StringBuilder();
            using (var rar = RarArchive.Open(archive))
                foreach (var e in rar.Entries)
                    // SharpCompress shows a part split before only through IsComplete.
                    text.AppendFormat("Path = {0}\r\nFolder = {1}\r\nSize = {2}\r\nEncrypted = {3}\r\nSplit Before = {4}\r\nSplit After = {5}\r\nSymbolic Link = {6}\r\n\r\n",
                        e.Key, Flag(e.IsDirectory), e.Size, Flag(e.IsEncrypted), Flag(!e.IsComplete && !e.IsSplitAfter), Flag(e.IsSplitAfter), e.LinkTarget);
            var bytes = new UTF8Encoding(false).GetBytes(text.ToString());
            using (var output = Console.OpenStandardOutput()) output.Write(bytes, 0, bytes.Length);
        }

        static void Extract(string archive, string path)
        {
            using (var rar = RarArchive.Open(archive))
            {
                var entry = rar.Entries.FirstOrDefault(e => !e.IsDirectory && e.Key == path);
                if (entry == null) throw new FileNotFoundException("No files to process: " + path);
                if (entry.IsEncrypted) throw new InvalidDataException("Wrong password (-p-): " + path);
                using (var input = entry.OpenEntryStream())
                using (var output = Console.OpenStandardOutput()) input.CopyTo(output);
            }
        }
    }
}
