/*
 * Tests UndeleteMultiScanOperation on two small fake drives, Q: with files of 3 and 5 bytes and R:
 * with one of 7. They are built fresh for each test, because xUnit creates a new class instance
 * per test and calls Dispose after it. The tests check that every file is reported once with its
 * size, date and quality, that progress is weighted by each disk's Size, that cancelling stops
 * before the next drive, and that a disk that fails leaves the others scanned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ShredderComInterop.Undeleter;
using Xunit;

namespace ShredderComInterop.Tests
{
    // The scanner stand-in opens a drive such as "Q:" as a folder of the current directory.
    public class ScanTests : IDisposable
    {
        public ScanTests()
        {
            MakeDrive("Q:", ("a.txt", 3), ("b.bin", 5));
            MakeDrive("R:", ("c.txt", 7));
        }

        public void Dispose()
        {
            // The recursive delete removes the files written by MakeDrive too.
            Directory.Delete("Q:", true);
            Directory.Delete("R:", true);
        }

        static void MakeDrive(string drive, params (string Name, int Size)[] files)
        {
            Directory.CreateDirectory(drive);
            foreach (var file in files)
                File.WriteAllBytes(Path.Combine(drive, file.Name), new byte[file.Size]);
        }

        [Fact]
        public void ScanningTwoDrivesFindsEveryFileWithProgressWeightedBySize()
        {
            // The sizes 100 and 300 set the progress weights: Q is 100 of 400, so finishing Q
            // reports 0.25 and finishing R reports 1.0.
            var operation = new UndeleteMultiScanOperation(new[] { new Disk { Path = "Q:\\", Size = 100 }, new Disk { Path = "R:\\", Size = 300 } }, CancellationToken.None);
            var found = new List<FileRecord>();
            var progress = new List<double>();
            bool completed = false;
            operation.OnFileFound += (s, e) => found.Add(e.Data);
            operation.OnProgress += (s, e) => progress.Add(e.Data);
            operation.OnComplete += (s, e) => completed = true;
            operation.Start();

            var records = operation.Result.OrderBy(r => r.Name).ToList();
            Assert.Equal(new[] { "a.txt:3", "b.bin:5", "c.txt:7" }, records.Select(r => r.Name + ":" + r.Size));
            // Comparing sorted names shows that each record in Result was also raised through
            // OnFileFound, and no more.
            Assert.Equal(records.Select(r => r.Name).OrderBy(n => n), found.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal(100, records[0].RecoverQuality);
            // The date is compared with a one-second tolerance.
            Assert.Equal(File.GetLastWriteTime("Q:/a.txt"), records[0].DateModified.Value, TimeSpan.FromSeconds(1));
            Assert.Contains(0.25, progress);
            Assert.Equal(1.0, progress.Last());
            Assert.True(completed);
        }

        [Fact]
        public void CancellingStopsTheScanBeforeTheNextDrive()
        {
            var cancel = new CancellationTokenSource();
            var operation = new UndeleteMultiScanOperation(new[] { new Disk { Path = "Q:\\", Size = 100 }, new Disk { Path = "R:\\", Size = 300 } }, cancel.Token);
            bool completed = false, cancelled = false;
            // Cancelling from the first found file is expected to leave a single record from Q,
            // raise OnCancel and never raise OnComplete.
            operation.OnFileFound += (s, e) => cancel.Cancel();
            operation.OnComplete += (s, e) => completed = true;
            operation.OnCancel += (s, e) => cancelled = true;
            operation.Start();

            var records = operation.Result.ToList();
            Assert.Single(records);
            // The record's Path is expected to be the drive without the trailing backslash given
            // in the Disk.
            Assert.Equal("Q:", records[0].Path);
            Assert.True(cancelled);
            Assert.False(completed);
        }

        [Fact]
        public void BadDrivesRaiseErrorsAndTheGoodDriveIsStillScanned()
        {
            // "S:" is a drive that the scanner can't open: there is no such folder.
            var operation = new UndeleteMultiScanOperation(new[] { new Disk { Path = "Q", Size = 100 }, new Disk { Path = "S:\\", Size = 100 }, new Disk { Path = "R:\\", Size = 300 } }, CancellationToken.None);
            var errors = new List<Exception>();
            operation.OnError += (s, e) => errors.Add(e.Data);
            operation.Start();

            Assert.Equal(new[] { "c.txt" }, operation.Result.Select(r => r.Name));
            Assert.IsType<ArgumentOutOfRangeException>(errors[0]);
            Assert.Contains("SE_CANNOT_OPEN_DRIVE", errors[1].Message);
        }
    }
}
