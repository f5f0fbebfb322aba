/*
 * Holds one archive entry's name, size and whether it is a directory.
 */
namespace BrameDex
{
    public sealed class ArchiveItem
    {
        public string Name;
        public long Size;
        public bool Directory;
    }
}
