/*
 * Holds a file's size, a position, an id and a path as plain settable values, with no checks.
 */
namespace Gardalia.Objects
{
    public class HashItemInfo
    {
        public HashItemInfo()
        {
        }

        public long FileSize { get; set; }
        public long FilePosition { get; set; }
        public string Id { get; set; }
        public string Path { get; set; }
    }
}
