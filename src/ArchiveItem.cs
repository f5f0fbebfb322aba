using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using WF = System.Windows.Forms;

namespace BrameDex
{
    public sealed class ArchiveItem
    {
        public string Name;
        public long Size;
        public bool Directory;
    }
}
