/*
 * Command-line front end: the first argument picks a command and the rest are its arguments. It
 * shows or activates the license, runs a free-space or whole-disk wipe and blocks until it
 * completes, or scans drives for deleted files. A missing or unknown command prints the usage and
 * exits with 1, the others with 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ShredderComInterop.Undeleter;
using ShredderComInterop.Wiper;

// For "activate SERIAL MAILBOX" this gives paths[0] the serial and paths[1] the mailbox.
var paths = args.Skip(1).ToArray();
switch (args.FirstOrDefault())
{
    case "license":
        var checker = new LicenseChecker();
        Console.WriteLine($"State: {checker.State}, trials left: {checker.TrialCount}, expires: {checker.ExpireDate:d}");
        break;
    // With any other count of arguments, activate falls through to the usage and exit code 1.
    case "activate" when paths.Length == 2:
        bool activated = new LicenseChecker().SetLicense(paths[0], paths[1], out var error);
        Console.WriteLine($"Activated: {activated}, error: {error}");
        break;
    case "wipe-free":
        Wipe(new DiskWipeOperation(new WipeMethod(), new Settings(), paths));
        break;
    case "wipe-disk":
        Wipe(new EntireDiskWipeOperation(new WipeMethod(), new Settings(), paths));
        break;
    case "scan":
        // Each disk's Size is the drive's total bytes, read from DriveInfo before the scan starts.
        var scan = new UndeleteMultiScanOperation(paths.Select(p => new Disk { Path = p, Size = new DriveInfo(p).TotalSize }), CancellationToken.None);
        scan.OnFileFound += (s, e) => Console.WriteLine($"Found {e.Data.Path} {e.Data.Name}, {e.Data.Size} bytes, modified {e.Data.DateModified}, quality {e.Data.RecoverQuality}");
        scan.OnProgress += (s, e) => Console.WriteLine($"Progress {e.Data:P0}");
        scan.OnError += (s, e) => Console.WriteLine($"Error: {e.Data.Message}");
        scan.Start();
        Console.WriteLine($"Records: {scan.Result.Count()}");
        break;
    default:
        Console.WriteLine("Commands: license | activate SERIAL MAILBOX | wipe-free PATH... | wipe-disk PATH... | scan DRIVE...");
        return 1;
}
return 0;

static void Wipe(IWipeOperation operation)
{
    var done = new ManualResetEventSlim();
    operation.OnProgress += p => Console.WriteLine($"{p.CurrentFile}: {p.FileProgress.StatusCode}, item {p.FileProgress.CurrentProgress:F0}%, overall {p.OverallProgress.CurrentProgress:F0}% {p.FileProgress.ErrorMessage}");
    operation.OnTrialCountUpdate += trials => Console.WriteLine($"Trials left: {trials}");
    operation.OnCompleted += e =>
    {
        Console.WriteLine($"Completed, error: {e.Error?.Message ?? "none"}, cancelled: {e.Cancelled}");
        done.Set();
    };
    operation.RunWorkerAsync();
    // Waits with no timeout until the OnCompleted handler sets the event, which keeps the program
    // alive while the worker runs.
    done.Wait();
}
