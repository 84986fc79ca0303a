/*
 * Runs a scan of one drive for deleted files as a Task and reports what it finds. It also reports
 * progress, errors and completion through events. The task body, the static Scan, gets its nested
 * context as task state. The context builds a FileUndeleterWrapper, which calls the ScanDrive
 * export of one of two native libraries and receives each found file and each progress step
 * through a callback. Those callbacks go from the wrapper to the context, then to the operation's
 * handlers, which turn them into FileRecord objects kept in Records. That list is returned as the
 * task result. A static bit field shared by all wrappers decides which library a scan uses, so two
 * scans can run at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shredder.Misc;
using log4net;

namespace ShredderComInterop.Undeleter
{
    class UndeleteOperation : Task<IEnumerable<FileRecord>>
    {
        /// <summary>
        /// Raised on the thread running the task while the scan is in progress; the value is the
        /// native percentage divided by 100, so 50 arrives as 0.5.
        /// </summary>
        public event ContainingEventHandler<double> OnProgress;
        public event ContainingEventHandler<FileRecord> OnFileFound;
        public event ContainingEventHandler<Exception> OnError;
        public event EventHandler OnComplete;

        /// <summary>
        /// Serves as task state. It holds the back-reference to the owning operation and the
        /// wrapper for one scan, and forwards the wrapper's events with itself as sender.
        /// </summary>
        class UndeleteScanOperationContext : IDisposable
        {
            private FileUndeleterWrapper _undeleter;
            public UndeleteOperation operation;
            // ReSharper disable once InconsistentNaming
            internal CancellationToken _cancellationToken;
            public UndeleteScanOperationContext(CancellationToken cancellationToken)
            {
                _cancellationToken = cancellationToken;
            }

            /// <summary>
            /// Detaches the forwarding handlers from the wrapper and clears the back-reference, so
            /// the finished scan no longer points at the operation or the wrapper.
            /// </summary>
            public void Dispose()
            {
                if (_undeleter != null) 
                {
                    _undeleter.OnProgress -= Undeleter_OnProgress; 
                    _undeleter.OnFileFound -= Undeleter_OnFileFound;
                    _undeleter = null;
                }
                operation = null;
            }

            public void Init(string driveName)
            {
                // A new wrapper is created on each Init, sharing the operation's token so the
                // native callback can see cancellation.
                _undeleter = new FileUndeleterWrapper(_cancellationToken);
                _undeleter.OnFileFound += Undeleter_OnFileFound;
                _undeleter.OnProgress += Undeleter_OnProgress;
                _undeleter.Init(driveName);
            }
            
            void Undeleter_OnProgress(object s, OnProgressEventArgs progress)
            {
                if (OnProgress != null)
                    OnProgress(this, progress);
            }

            void Undeleter_OnFileFound(object s, OnFileFoundEventArgs file)
            {
                if (OnFileFound != null)
                    OnFileFound(this, file); 
            }

            public event EventHandler<OnFileFoundEventArgs> OnFileFound;
            public event EventHandler<OnProgressEventArgs> OnProgress;
            private static ILog _log = LogManager.GetLogger(typeof (UndeleteScanOperationContext));
            /// <summary>
            /// Init must have run first, or _undeleter is still null.
            /// </summary>
            public void Scan()
            {
                try
                {
                    _undeleter.Scan();
                }
                catch (Exception e)
                {
                    // A scan failure is logged and passed on, so the operation reports it.
                    _log.ErrorFormat("Impossible run/continue scan, {0}, {1}", e.Message, e.StackTrace);
                    throw;
                }
            }

        }
        
        /// <summary>
        /// The base constructor only creates the task, so the caller must start it. By then Drive
        /// and the context's back-reference are set, and the static Scan depends on both.
        /// </summary>
        public UndeleteOperation(string drive, CancellationToken cancellationToken)
            : base(Scan, new UndeleteScanOperationContext(cancellationToken), cancellationToken)
        {
            var ctx = AsyncState as UndeleteScanOperationContext;
            if (ctx != null) 
                ctx.operation = this;
            Drive = Verify.CheckNull(drive);
        }

        public string Drive { get; private set; }
        /// <summary>
        /// Filled by onFileFound on the scanning thread; the same list instance becomes the task
        /// result.
        /// </summary>
        public List<FileRecord> Records = new List<FileRecord>();

        /// <summary>
        /// Static because a Task body cannot reach the instance directly; everything it needs comes
        /// from the context passed in as state.
        /// </summary>
        private static IEnumerable<FileRecord> Scan(object state)
        {
            var ctx = (UndeleteScanOperationContext) state;
            try
            {
                // Keeps the first two characters, so "D:\\" becomes "D:". A string shorter than
                // two characters throws ArgumentOutOfRangeException, which takes the catch path to
                // OnError.
                ctx.Init(ctx.operation.Drive.Substring(0, 2));
                // Handlers are attached before ctx.Scan because found files and progress arrive
                // while that call runs. They are removed again once it returns.
                ctx.OnProgress += ctx.operation.onProgress;
                ctx.OnFileFound += ctx.operation.onFileFound;
                ctx.Scan();
                ctx.OnProgress -= ctx.operation.onProgress;
                ctx.OnFileFound -= ctx.operation.onFileFound;
                // OnComplete is handed to CSU.Call only when the scan returned without throwing.
                CSU.Call(ctx.operation, ctx.operation.OnComplete);
                return ctx.operation.Records;
            }
            catch (Exception e)
            {
                // OnError is raised and the exception is rethrown, so the task still faults.
                // Errors from the native scan itself reach this path too.
                CSU.Call(ctx.operation, ctx.operation.OnError, e);
                throw;
            }
            finally
            {
                // The catch block runs before this, while ctx.operation is still set; Dispose then
                // clears it on both the success and the failure path.
                ctx.Dispose();
            }
        }

        private void onFileFound(object s, OnFileFoundEventArgs file)
        {
            // Only these fields are copied; Deleted and DateTimeCreated from DeletedFileData are
            // not carried into the record.
            var recordFile = new FileRecord
            {
                Name = file.FileData.FileName,
                Path = file.FileData.Path,
                RecoverQuality = file.FileData.RecoverQuality,
                Size = file.FileData.FileSize,
                DateModified = file.FileData.DateTimeModified
            };
            Records.Add(recordFile);
            CSU.Call(this, OnFileFound, recordFile);
        }

        private void onProgress(object s, OnProgressEventArgs progress)
        {
            if (OnProgress != null)
                OnProgress(this, new ContainingEventArgs<double>(progress.Progress));
        }

        public class OnProgressEventArgs : EventArgs
        {
            public double Progress;
        }

        /// <summary>
        /// Managed copy of one native FileInfoRec, with the OLE Automation date doubles turned into
        /// nullable DateTime values.
        /// </summary>
        public class DeletedFileData
        {
            public DeletedFileData(FileUndeleterWrapper.FileInfoRec rec)
            {
                Path = rec.Path;
                FileName = rec.FileName;
                FileSize = rec.FileSize;
                Deleted = rec.Deleted;
                RecoverQuality = rec.RecoverQuality;
                try
                {
                    // FromOADate reads days from the OLE Automation base, with the fraction as
                    // time of day, so 1.5 is noon one day after the base. A value out of range
                    // throws, and the property is left null.
                    DateTimeCreated = DateTime.FromOADate(rec.DateTimeCreated);
                }
                catch
                {
                }
                try
                {
                    DateTimeModified = DateTime.FromOADate(rec.DateTimeModified);
                }
                catch
                {
                }
            }

            public string Path { get; set; }
            public string FileName { get; set; }
            public long FileSize { get; set; }
            public DateTime? DateTimeCreated { get; set; }
            public DateTime? DateTimeModified { get; set; }
            public bool Deleted { get; set; }
            public byte RecoverQuality { get; set; }
        }
        public class OnFileFoundEventArgs : EventArgs
        {
            public DeletedFileData FileData;
        }

        /// <summary>
        /// Binds the native scanner for one scan: it picks a free library, passes ScanCallback, and
        /// turns the returned code into success or an exception.
        /// </summary>
        public class FileUndeleterWrapper
        {

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void CallbackFunc(IntPtr pFI, ref bool stop, byte bPercentComplete);

            /// <summary>
            /// Read from the pointer the native callback passes, so field order and sizes must
            /// match the native record; Pack = 1 means no padding between fields, and the two BStr
            /// strings are converted to managed strings.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
            public struct FileInfoRec
            {
                [MarshalAs(UnmanagedType.BStr)] 
                public string Path;
                [MarshalAs(UnmanagedType.BStr)] 
                public string FileName;
                [MarshalAs(UnmanagedType.U8)] 
                public Int64 FileSize;
                [MarshalAs(UnmanagedType.R8)] 
                public double DateTimeCreated;
                [MarshalAs(UnmanagedType.R8)] 
                public double DateTimeModified;
                [MarshalAs(UnmanagedType.Bool)] 
                public bool Deleted;
                [MarshalAs(UnmanagedType.I1)] 
                public byte RecoverQuality;
            };

            private delegate int ScanDriveDelegate([MarshalAs(UnmanagedType.LPStr)] string driveChar, ScanMode bMode,
                ScanFlag dwFlags, CallbackFunc PScanCallbackProc);

            /// <summary>
            /// The same ScanDrive entry point is bound from two library files, and Scan picks one
            /// of them by the busy bits. The drive is passed as an ANSI string such as "C:".
            /// </summary>
            [DllImport("Scan.dll", CharSet = CharSet.Ansi, EntryPoint = "ScanDrive", CallingConvention = CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            public static extern ScanErrCode ScanDrive1([MarshalAs(UnmanagedType.LPStr)] string driveChar,
                ScanMode bMode,
                ScanFlag dwFlags, CallbackFunc PScanCallbackProc);

            [DllImport("Scan1.dll", CharSet = CharSet.Ansi, EntryPoint = "ScanDrive", CallingConvention = CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            public static extern ScanErrCode ScanDrive2([MarshalAs(UnmanagedType.LPStr)] string driveChar,
                ScanMode bMode,
                ScanFlag dwFlags, CallbackFunc PScanCallbackProc);

            private static ILog _log = LogManager.GetLogger(typeof (FileUndeleterWrapper));
            /// <summary>
            /// Called by native code during ScanDrive. A zero pFI brings no file record, so only
            /// progress is reported for that call.
            /// </summary>
            public void ScanCallback(IntPtr pFI, ref bool stop, byte bPercentComplete)
            {
                try
                {
                    if ((IntPtr.Zero != pFI) && (OnFileFound != null) && !_cancellationToken.IsCancellationRequested)
                    {
                        var rec = (FileInfoRec) Marshal.PtrToStructure(
                            pFI,
                            typeof (FileInfoRec));
                        // Anything thrown while marshalling the record or in the handlers is
                        // caught just below and dropped, so it does not unwind through the native
                        // caller.
                        OnFileFound.Invoke(this, new OnFileFoundEventArgs {FileData = new DeletedFileData(rec)});
                    }
                    // Set after each record so the native scan sees a cancellation request on its
                    // next check of stop.
                    stop = _cancellationToken.IsCancellationRequested;
                }
                catch
                {
                }

                // Progress changed?..
                if ((OnProgress != null) && !_cancellationToken.IsCancellationRequested)
                {
                    // Fire event...
                    OnProgress.Invoke(this, new OnProgressEventArgs
                    {
                        Progress = (double) bPercentComplete/100
                    });
                }
            }

            public event EventHandler<OnFileFoundEventArgs> OnFileFound;
            public event EventHandler<OnProgressEventArgs> OnProgress;

            private string _drive;
            private CancellationToken _cancellationToken;
            /// <summary>
            /// Static, so the busy bits are shared by every wrapper in the process.
            /// </summary>
            private static int _busyLibraries = 0;
            public FileUndeleterWrapper(CancellationToken cancellationToken)
            {
                _cancellationToken = cancellationToken;
            }

            public void Init(string drive)
            {
                _drive = drive;
            }

            public enum TFileSystem : byte
            {
                fsUNKNOWN,
                fsFAT,
                fsFAT32,
                fsNTFS,
            }

            public enum ScanErrCode
            {
                SE_SUCCESS = 0,
                SE_CANNOT_OPEN_DRIVE = 1,
                SE_SECTOR_SIZE_UNKNOWN = 2,
                SE_DISK_SIZE_UNKNOWN = 3,
                SE_VOLUME_INFO_UNKNOWN = 4,
                SE_FILE_SYSTEM_UNKNOWN = 5,
                SE_UNSUPPORTED_MODE = 6,
                SE_UNSUPPORTED_FLAGS = 7,
                SE_SECTOR_0_INACCESSIBLE = 8,
                SE_SECTOR_0_CORRUPT = 9,
                SE_SCAN_INTERRUPTED = 10,
                SE_NTFS_CANNOT_LOAD_MFT = 11,
                SE_NTFS_MFT_ATTR_BITMAP = 12,
            }

            public enum ScanMode : byte
            {
                SM_SIMPLE = 0,
                SM_DEEP_SCAN = 1,
            }

            /// <summary>
            /// Bit flags that can be combined, e.g. SF_DETECT_EXISTING | SF_USE_FAT_COPY is 0x3;
            /// Scan passes SF_DETECT, which is 0, i.e. no flags.
            /// </summary>
            public enum ScanFlag : uint
            {
                SF_DETECT = 0,
                SF_DETECT_EXISTING = 0x1,
                SF_USE_FAT_COPY = 0x2,
                SF_DEEP_TUNE_1 = 0x4,
                SF_DEEP_TUNE_2 = 0x8,
                SF_DEEP_TUNE_3 = 0x10,
                SF_DEEP_TUNE_4 = 0x20,
                SF_DEEP_TUNE_5 = 0x40,
                SF_DEEP_TUNE_6 = 0x80,
                SF_DEEP_TUNE_7 = 0x100,
            }
            public void Scan()
            {
                // bit stays 0 when both libraries are busy; the finally step then ANDs with ~0,
                // which has all bits set, and leaves the field unchanged.
                int bit = 0;
                var result = ScanErrCode.SE_SUCCESS;
                try
                {
                    // A static bit field tracks which native library is busy. Bit 1 marks Scan.dll
                    // and bit 2 marks Scan1.dll. Each bit is tested and set in one atomic step, so a
                    // second concurrent scan falls through to the other library. If both bits are
                    // set, the call returns without scanning.
                    if ((Interlocked.Or(ref _busyLibraries, 1) & 1) == 0)
                    {
                        bit = 1;
                        result = ScanDrive1(_drive, ScanMode.SM_SIMPLE,
                            ScanFlag.SF_DETECT,
                            ScanCallback);
                    }
                    else if ((Interlocked.Or(ref _busyLibraries, 2) & 2) == 0)
                    {
                        bit = 2;
                        result = ScanDrive2(_drive, ScanMode.SM_SIMPLE,
                            ScanFlag.SF_DETECT,
                            ScanCallback);
                    }
                }
                finally
                {
                    // The bit this scan took is cleared even when the native call throws.
                    Interlocked.And(ref _busyLibraries, ~bit);
                }
                // SE_SUCCESS and SE_SCAN_INTERRUPTED both end normally. Any other code, e.g.
                // SE_CANNOT_OPEN_DRIVE for "C:", throws InvalidOperationException. The context
                // logs it, and UndeleteOperation.Scan raises OnError with it and lets the task
                // fault.
                if (result != ScanErrCode.SE_SUCCESS && result != ScanErrCode.SE_SCAN_INTERRUPTED)
                    throw new InvalidOperationException(string.Format("Scan of {0} failed: {1}", _drive, result));
            }
        }

    }
}
