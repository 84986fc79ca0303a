/*
 * Scans several disks for deleted files as one task: Scan builds one UndeleteOperation per disk
 * and runs them one after another on the same thread. Each disk's found-file and error events are
 * forwarded to this object's events, and its progress fraction is weighted by disk size into one
 * overall fraction. Once every disk has been handled, OnComplete or OnCancel is raised according
 * to the token, and the records from successfully completed disks are returned.
 */
using log4net;
using Shredder.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ShredderComInterop.Undeleter
{
    public class UndeleteMultiScanOperation : Task<IEnumerable<FileRecord>>
    {
        public event ContainingEventHandler<double> OnProgress;
        public event ContainingEventHandler<Exception> OnError;
        public event EventHandler OnComplete;
        public event EventHandler OnCancel;
        public event ContainingEventHandler<FileRecord> OnFileFound;
        private long _totalSize = 0;
        private long _currentSize = 0;
        private Dictionary<string, long> progressedSize;
        private CancellationToken _cancellationToken;

        /// <summary>
        /// The context object becomes the task's state, and its back-reference to this instance is
        /// set only at the end of the constructor. A duplicate drive path makes the dictionary Add
        /// throw.
        /// </summary>
        public UndeleteMultiScanOperation(IEnumerable<Disk> drives, CancellationToken token) : base(Scan, new UndeleteMultiScanOperationContext(token), token) {
            Drives = drives;
            _cancellationToken = token;
            _totalSize = Drives.Sum(u => u.Size);
            progressedSize = new Dictionary<string, long>();
            foreach (var drive in Drives) progressedSize.Add(drive.Path, 0);
            (AsyncState as UndeleteMultiScanOperationContext).operation = this;
        }

        public IEnumerable<Disk> Drives { get; private set; }

        private static IEnumerable<FileRecord> Scan(object state) {
            var context = (UndeleteMultiScanOperationContext)state;
            var operations = context.operation.Drives.Select(u => new UndeleteOperation(u.Path, context._cancellationToken)).ToArray();
            foreach (var operation in operations) {
                // The lambda is kept in a variable so the same delegate can be detached after the
                // run.
                ContainingEventHandler<double> handler = (s, e) => CalculateProgress(context.operation, operation.Drive, e.Data);
                operation.OnFileFound += context.operation.OnFileFound;
                operation.OnError += context.operation.OnError;
                operation.OnProgress += handler;
                // An exception from one disk is swallowed so the remaining disks are still
                // scanned; that disk then adds no records.
                try {
                    if (!context._cancellationToken.IsCancellationRequested)
                        operation.RunSynchronously();
                } catch (Exception) {
                }
                operation.OnFileFound -= context.operation.OnFileFound;
                operation.OnError -= context.operation.OnError;
                operation.OnProgress -= handler;
            }
            if (!context._cancellationToken.IsCancellationRequested)
                CSU.Call(context.operation, context.operation.OnComplete);
            else CSU.Call(context.operation, context.operation.OnCancel);
            return operations
                .Where(u => u.IsCompletedSuccessfully)
                .SelectMany(u => u.Result);
        }

        private static void CalculateProgress(UndeleteMultiScanOperation _this, string path, double progress) {
            Disk drive = _this.Drives.FirstOrDefault(u => u.Path == path);
            
            // The disk's previous contribution is subtracted before the new one is added, so
            // repeated reports replace rather than accumulate. With disks of 100 and 300 bytes, a
            // report of 0.5 from the first gives 50/400 = 0.125.
            long currProg = _this.progressedSize[path];
            _this._currentSize -= currProg;
            _this.progressedSize[path] = (long)(progress * drive.Size);
            _this._currentSize += _this.progressedSize[path];

            _this.FireProgress();
        }

        private void FireProgress() {
            // With no drives, or only zero-size drives, no progress is raised, which avoids
            // dividing by zero.
            if (_totalSize != 0) {
                OnProgress?.Invoke(this, new ContainingEventArgs<double>((double)_currentSize / _totalSize));
            }
        }

        private static ILog _log = LogManager.GetLogger(typeof(UndeleteMultiScanOperation));
    }
}
