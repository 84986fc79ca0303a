/*
 * A drive to scan, given by its path and its size.
 */
namespace ShredderComInterop.Undeleter
{
    public class Disk
    {
        public string Path { get; set; }
        public long Size { get; set; }
    }
}
