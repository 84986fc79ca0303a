/*
 * One file found by a scan: its name, path, size, optional modification time and a recover quality
 * from 0 to 255.
 */
using System;

namespace ShredderComInterop.Undeleter
{
    public class FileRecord
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime? DateModified { get; set; }
        public byte RecoverQuality { get; set; }
    }
}
