/*
 * Runs a wipe job on a BackgroundWorker thread. It hands the given items one at a time to a COM
 * shredder engine through a caller-supplied action, and turns engine callbacks into cloned
 * Progress snapshots for subscribers. OnDoWork reads the license, builds the engine and hooks its
 * progress, status and completion callbacks. DoWorkAction then walks the item list, blocking on
 * the engine's completion event after each item. The loop and the engine callbacks both write the
 * shared _progress object, and a manual-reset gate lets other threads pause, resume or stop
 * between items.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Shredder.Misc;
using ShredderCOM.net;

namespace ShredderComInterop.Wiper {
    public class BaseWipeOperation : BackgroundWorker, IWipeOperation {
        public event Action<Progress> OnProgress;
        public event Action<Progress, int> OnFileShredded;
        public event Action<RunWorkerCompletedEventArgs> OnCompleted;
        public event Action<int> OnTrialCountUpdate;  // added to update the number of trials left after Each Delete File Operation called.

        public Settings ShredSetting { get; private set; }
        public string[] ItemsToWipe { get { return this._itemsToWipe; } }
        /// <summary>
        /// Remaining trial count as reported to OnTrialCountUpdate: the working limit clamped at
        /// zero, so an exhausted limit of -1 shows as 0; assignments to it are ignored.
        /// </summary>
        int TrialCount {
            get {
                if( this._limitation >= 0 ) {
                    return this._limitation;
                } else {
                    return 0;
                }
            }
            set {
            }
        }
        bool IsEvaluation { get; set; }
        bool _needElevation = true;

        ShredderCOM.net.Shredder shredder;
        EventWaitHandle completeEvent;
        /// <summary>
        /// Optional external gate checked before every item; null means no gate, otherwise the
        /// worker blocks while it is unsignaled.
        /// </summary>
        public ManualResetEvent SuspendWipeActionEvent = null;  // to suspend the shredding process

        bool _isStopped = false;
        bool _isError = false;

        /// <summary>
        /// Caller-supplied step that starts wiping one item on the engine; subclasses pass a lambda
        /// that chooses the engine call.
        /// </summary>
        Action<ShredderCOM.net.IShredder, string> _wipeAction;
        protected WipeMethod _method;
        protected string[] _itemsToWipe;
        /// <summary>
        /// Number of items still allowed in this run, decremented before each item; OnDoWork sets
        /// it from the license.
        /// </summary>
        protected int _limitation;
        protected DateTime _exDate;

        protected Progress _progress = new Progress();

        /// <summary>
        /// Internal pause gate, created signaled. PauseThread and Pause reset it, Resume,
        /// ResumeThread and Stop set it, and the loop waits on it before each item.
        /// </summary>
        private ManualResetEvent suspendme = new ManualResetEvent(true);

        public BaseWipeOperation(WipeMethod method, Settings settings, string[] itemsToWipe, Action<ShredderCOM.net.IShredder, string> action) {
            this.IsEvaluation = true;
            _method = Verify.CheckNull(method);
            this.ShredSetting = Verify.CheckNull(settings);
            this._itemsToWipe = Verify.CheckNull(itemsToWipe);
            this._wipeAction = action;
        }
        /// <summary>
        /// Runs on the worker thread. A Registered license gets an unlimited budget; otherwise the
        /// trial count is the budget, so Expired (count -1) or IsLimited (count 0) stops before the
        /// first item is wiped.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e) {
            var license = new LicenseChecker();
            this._limitation = license.State == LicenseState.Registered ? int.MaxValue : license.TrialCount;
            this.IsEvaluation = license.State == LicenseState.IsEvaluation;

            this.completeEvent = new ManualResetEvent(false);
            var engine = new ShredderClass();
            engine.OnProgress += this.onProgress;
            engine.OnStatus += this.onStatus;
            // The worker waits on this event after starting each item, so engine completion is
            // what lets the loop move on.
            engine.OnComplete += () => this.completeEvent.Set();
            this.shredder = engine;
            this.DoWorkAction(e, ref this._isError);
        }

        /// <summary>
        /// Processes items in order from FileProgress.CurrentNumber. Example: an evaluation with 3
        /// trials and 5 items wipes items 0 to 2; at item 3 the budget drops to -1, items 3 and 4
        /// are reported NotCompleted and the loop returns. An exception from one item sets isError,
        /// and the loop continues with the next.
        /// </summary>
        protected virtual void DoWorkAction(DoWorkEventArgs e, ref bool isError) {
            ShredderComInterop.Misc.Log.Info("DoWorkAction starting.");

            // WaitOne(1) only probes the gate: if an earlier pause left it unsignaled, it is
            // reopened so the new run can start.
            if( !this.suspendme.WaitOne(1) ) {
                this.suspendme.Set();
            }

            this._isStopped = false;

            this._progress.FileProgress.ItemCount = this._itemsToWipe.Length;
            this._progress.Start();

            while( this._progress.FileProgress.CurrentNumber < this._progress.FileProgress.ItemCount ) {
                this._progress.CurrentFile = this._itemsToWipe[this._progress.FileProgress.CurrentNumber];
                this._progress.StepProgress.Start();
                this._progress.FileProgress.Start();

                // Both gates are checked after CurrentFile is set but before any notification or
                // budget use, so a paused item has not yet been counted.
                if( this.SuspendWipeActionEvent != null ) {
                    this.SuspendWipeActionEvent.WaitOne();
                }
                this.suspendme.WaitOne();

                this.NotifyProgress(this._progress.Clone());
                this.NotifyFileShredded(this._progress.FileProgress.CurrentNumber, this._progress.Clone());
                try {
                    // Decrementing first means a budget of N allows exactly N wipes, and item N+1
                    // takes the stop branch.
                    this._limitation--;
                    if( this._limitation >= 0 ) {
                        this.WipeAction(this._progress.CurrentFile);
                        // Blocks until the engine raises OnComplete; status and progress callbacks
                        // for this item arrive meanwhile and update _progress.
                        this.completeEvent.WaitOne();
                        // Stop sets the flag before halting the engine, so after completion every
                        // remaining item from the next index on is reported as Userbreak. Example:
                        // stopping during item 1 of 5 reports items 2, 3 and 4.
                        if( this._isStopped ) {
                            this.StopShredding(this._progress.FileProgress.CurrentNumber + 1, this._progress.FileProgress.ItemCount, this._isStopped ? WipeStatus.Userbreak : WipeStatus.NotCompleted);
                            return;
                        }

                    } else {
                        // The budget is used up: the current item and all later ones are reported,
                        // as Userbreak if a stop was requested and otherwise as NotCompleted.
                        this.StopShredding(this._progress.FileProgress.CurrentNumber, this._progress.FileProgress.ItemCount, this._isStopped ? WipeStatus.Userbreak : WipeStatus.NotCompleted);
                        return;
                    }
                } catch( Exception ex ) {
                    ShredderComInterop.Misc.Log.Info(string.Format(Properties.Resources.ErrorFileWiped, this._progress.CurrentFile, ex.Message));
                    isError = true;
                }
                // Only evaluation runs report the remaining count, once per attempted item, even
                // if that item threw.
                if( this.IsEvaluation && this.OnTrialCountUpdate != null)
                    this.OnTrialCountUpdate(this.TrialCount);

                ShredderComInterop.Misc.Log.Info(string.Format(Properties.Resources.FileWiped, this._progress.CurrentFile));
                // Advancing here is what ends the while loop; CurrentNumber also indexes the
                // subclasses' size arrays.
                this._progress.FileProgress.CurrentNumber++;
            }
            ShredderComInterop.Misc.Log.Info("DoWorkAction finished.");
        }

        /// <summary>
        /// Emits one progress snapshot per item from cindex up to total, with the status set on
        /// both step and file progress; nothing is wiped.
        /// </summary>
        private void StopShredding(int cindex, int total, WipeStatus status) {
            for( Int32 c = cindex; c < total; c++ ) {
                this._progress.CurrentFile = this._itemsToWipe[c];
                this._progress.FileProgress.CurrentNumber = c;
                this._progress.StepProgress.StatusCode = this._progress.FileProgress.StatusCode = status;
                this.NotifyProgress(this._progress.Clone());
            }
        }

        /// <summary>
        /// Reports Result as true and Cancelled as the stop flag; if any item failed, the worker's
        /// own error is replaced by a generic exception.
        /// </summary>
        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e) {
            if( this.OnCompleted != null ) {
                this.OnCompleted(new RunWorkerCompletedEventArgs(true, this._isError ? new Exception("Not finsihed") : e.Error, this._isStopped));
            }

            ShredderComInterop.Misc.Log.Info("Shredding completed.");
        }

        protected virtual void WipeAction(string item) {
            this._wipeAction(this.shredder, item);
        }

        /// <summary>
        /// Handlers receive a further clone, so changes they make never reach the worker's live
        /// state. A successful status with 0 percent is logged for diagnosis.
        /// </summary>
        protected void NotifyProgress(Progress progress) {
            if( this.OnProgress != null ) {
                if( progress.FileProgress.CurrentProgress == 0 && progress.FileProgress.StatusCode == WipeStatus.Sucess ) {
                    ShredderComInterop.Misc.Log.Info(string.Format("ZERO. progress #{0}, {1}%, status: {2}, step #:{3}/{4}, cumulative %:{5}",
                        this._progress.FileProgress.CurrentNumber, progress.FileProgress.CurrentProgress, progress.FileProgress.StatusCode, progress.StepProgress.Step, progress.StepProgress.Steps, progress.OverallProgress.CurrentProgress));
                }
                this.OnProgress(progress.Clone());
            }
        }

        protected void NotifyFileShredded(int index, Progress progress) {
            if( this.OnFileShredded != null ) {
                this.OnFileShredded(progress.Clone(), index);
            }
        }

        /// <summary>
        /// The base handler only logs engine progress; the disk subclasses override it to convert
        /// the cumulative value into bytes.
        /// </summary>
        protected virtual void onProgress(ShredderCOM.net.ProgressInfo progress) {
            ShredderComInterop.Misc.Log.Info(string.Format("BaseWipeOperation.onProgress, step %:{0}, step #:{1}/{2}, cumulative %:{3}, #:{4}, estimate (file: {5}, overral: {6})",
                progress.GetStepProgress(), progress.GetStepNumber(), progress.GetStepCount(), progress.GetCumulativeProgress(), this._progress.FileProgress.CurrentNumber,
                this._progress.FileProgress.EstimatedTime, this._progress.OverallProgress.EstimatedTime));
        }

        /// <summary>
        /// Runs on the engine callback. Cancel is stored as InvalidStatus, which IsFailed treats as
        /// a failure. For failures, the trimmed engine description becomes ErrorMessage, except for
        /// FileLocked, where the message is the locking process path translated to a drive letter.
        /// Success completes step and file progress at 100 percent.
        /// </summary>
        protected virtual void onStatus(ShredderCOM.net.statusInfo info) {
            ShredderComInterop.Misc.Log.Info(string.Format("Status: {0}, File: {1}, Process: {2}, Description {3}", info.GetStatus(), info.GetSourceName(), info.GetProcessName(), info.GetDescription()));
            this._progress.FileProgress.ErrorMessage = string.Empty;
            WipeStatus status = (WipeStatus)info.GetStatus();
            this._progress.FileProgress.StatusCode = status == WipeStatus.Cancel ? WipeStatus.InvalidStatus : status;
            if( this._progress.FileProgress.StatusCode.IsFailed()) {
                if( !string.IsNullOrEmpty(info.GetDescription()) ) {
                    this._progress.FileProgress.ErrorMessage = string.Format(" {0}", info.GetDescription());
                    this._progress.FileProgress.ErrorMessage = this._progress.FileProgress.ErrorMessage.Trim().TrimEnd('\n').TrimEnd('\r');
                }
                if( this._progress.FileProgress.StatusCode == WipeStatus.FileLocked) {
                    this._progress.FileProgress.ErrorMessage = !string.IsNullOrEmpty(info.GetProcessName()) ? this.ConvertPhysicalPathToLogical(info.GetProcessName()) : "Unknow process";
                }
            } else if (this._progress.FileProgress.StatusCode == WipeStatus.Sucess) {
                this._progress.StepProgress.Finish();
                this._progress.FileProgress.Finish();
            }
            this.NotifyProgress(this._progress.Clone());
            this.NotifyFileShredded(this._progress.FileProgress.CurrentNumber, this._progress.Clone());
        }

        /// <summary>
        /// Blocks the caller until the engine reports completion. The pause gate is opened first so
        /// a worker waiting on it is released.
        /// </summary>
        public void Stop() {
            this._isStopped = true;
            if( this.shredder != null ) {
                ShredderComInterop.Misc.Log.Info("Stopping");
                if( !this.suspendme.WaitOne(1) ) {
                    this.suspendme.Set();
                }
                this.shredder.Stop();
                this.completeEvent.WaitOne();
                ShredderComInterop.Misc.Log.Info("Stopped");
            }
        }

        /// <summary>
        /// Holds the worker before its next item without touching the engine, so an item already in
        /// progress keeps running.
        /// </summary>
        public void PauseThread() {
            if( this.shredder != null ) {
                ShredderComInterop.Misc.Log.Info("Pausing Thread");
                if( this.suspendme.WaitOne(1) ) {
                    this.suspendme.Reset();
                }
                ShredderComInterop.Misc.Log.Info("Paused Thread");
            }
        }
        
        public void ResumeThread() {
            if( this.shredder != null ) {
                ShredderComInterop.Misc.Log.Info("Resuming Thread");
                if( !this.suspendme.WaitOne(1)) {
                    this.suspendme.Set();
                }
                ShredderComInterop.Misc.Log.Info("Resumed Thread");
            }
        }
        
        /// <summary>
        /// Closes the gate and also pauses the engine, which halts the current item as well as
        /// later ones.
        /// </summary>
        public void Pause() {
            if( this.shredder != null ) {
                ShredderComInterop.Misc.Log.Info("Pausing");
                if( this.suspendme.WaitOne(1) ) {
                    this.suspendme.Reset();
                }
                this.shredder.Pause();
                ShredderComInterop.Misc.Log.Info("Paused");
            }
        }

        public void Resume() {
            if( this.shredder != null ) {
                ShredderComInterop.Misc.Log.Info("Resuming");
                if( !this.suspendme.WaitOne(1) ) {
                    this.suspendme.Set();
                }
                this.shredder.Resume();
                ShredderComInterop.Misc.Log.Info("Resumed");
            }
        }

        /// <summary>
        /// Maps an NT device path to a drive letter by comparing it with the device name of each
        /// ready fixed or removable drive. Example: if C: resolves to \Device\HarddiskVolume3, then
        /// \Device\HarddiskVolume3\Tools\app.exe becomes C:\Tools\app.exe. Errors on one drive are
        /// skipped, and the input is returned when no drive matches.
        /// </summary>
        private string ConvertPhysicalPathToLogical(string physicalPath) {
            foreach( DriveInfo d in DriveInfo.GetDrives() ) {
                try {
                    if( d.IsReady == false ) {continue;}

                    if(d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)
                        continue;

                    string devicePath = GetPhysicalPath(d.RootDirectory.ToString());

                    // Requiring the trailing backslash keeps HarddiskVolume1 from matching a path
                    // on HarddiskVolume10.
                    if( physicalPath.StartsWith(devicePath + "\\") ) {
                        string driveLetter = d.Name.Replace("\\", "");
                        return physicalPath.Replace(devicePath, driveLetter);
                    }
                } catch {

                }
            }
            return physicalPath;
        }

        /// <summary>
        /// Turns a root such as C:\ into C: and asks QueryDosDevice for its device name, using a
        /// 250-character buffer.
        /// </summary>
        private string GetPhysicalPath(string path) {
            StringBuilder sb = new StringBuilder(250);
            string root = Path.GetPathRoot(path).Replace("\\", ""); //retrieve the drive letter and remove \
            QueryDosDevice(root, sb, 250);  //now the stringbuilder contains the physical paths of that drive

            return sb.ToString();
        }

        [DllImport("kernel32.dll")]
        static extern uint QueryDosDevice(
            string lpDeviceName, 
            StringBuilder lpTargetPath, 
            int ucchMax);


        /// <summary>
        /// Standard dispose pattern over the BackgroundWorker component; the finalizer calls
        /// Dispose(false).
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~BaseWipeOperation() {
            this.Dispose(false);
        }

        /// <summary>
        /// Explicit interface implementation, so IWipeOperation callers start the inherited
        /// BackgroundWorker run.
        /// </summary>
        void IWipeOperation.RunWorkerAsync() {
            this.RunWorkerAsync();
        }
    }
}
