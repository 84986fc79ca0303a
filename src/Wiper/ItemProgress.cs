/*
 * Tracks the progress of one unit of work in bytes, deriving percent done and estimated remaining
 * time from elapsed time. Start resets the counters and the clock, SetBytes or AddBytes update the
 * count and recompute both figures, and Finish settles the status, filling to 100 percent only on
 * success. Clone copies every field and gives the copy a new Ticket.
 */
using System;
using System.Threading;
using log4net;

namespace ShredderComInterop.Wiper {
	public class ItemProgress {
		public int CurrentNumber;
		public int ItemCount;
        public long TotalBytes;
        public DateTime StartTime;
        public long CurrentBytes { get; private set; }
        /// <summary>
        /// Zero until bytes have been reported; a negative value is still stored but is logged.
        /// </summary>
        public TimeSpan EstimatedTime {
            get {
                if (!this._estimatedTime.HasValue)
                    return TimeSpan.Zero;
                return this._estimatedTime.Value;
            }
            private set {
                if (value < TimeSpan.Zero) {
                    this._log.ErrorFormat("Negative EstimatedTime: {0}", value);
                }
                this._estimatedTime = value;
            }
        }
        public double CurrentProgress { get { return this._currentProgress; } }
        public WipeStatus StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Measured from StartTime on each read, so it keeps growing between updates.
        /// </summary>
        public TimeSpan WorkTime { get { return DateTime.Now - this.StartTime; } }
        public bool IsBegun { get; set; }
        public bool IsReady { get { return this.CurrentBytes >= this.TotalBytes; } }

        Nullable<TimeSpan> _estimatedTime;
        double _currentProgress = 0;

        ILog _log = LogManager.GetLogger(typeof(ItemProgress));

        #region Simple GlobalID
        
        /// <summary>
        /// Shared across all instances; each Start takes the next value.
        /// </summary>
        static long _InternalGlobalID = 0;
        long _globalID;
        #endregion

		/// <summary>
		/// Resets status to Starting, percent and bytes to zero, and restarts the clock; TotalBytes
		/// and the estimate are left unchanged.
		/// </summary>
		public void Start(){
            Interlocked.Increment(ref _InternalGlobalID);
            _globalID = _InternalGlobalID;
            this.StatusCode = WipeStatus.Starting;
            this._currentProgress = 0;

            this.StartTime = DateTime.Now;
            this.CurrentBytes = 0;
		}

		public void Finish() {
            // An item that never moved past Starting is recorded as NotCompleted; only Sucess
            // jumps bytes to the total and percent to 100.
            this.StatusCode = this.StatusCode == WipeStatus.Starting ? WipeStatus.NotCompleted : this.StatusCode;
            if (this.StatusCode == WipeStatus.Sucess) {
                this.CurrentBytes = this.TotalBytes;
                this._currentProgress = Progress.PERCENTS;
            }
        }

        /// <summary>
        /// Adds to the running count, unlike SetBytes, which replaces it.
        /// </summary>
        public void AddBytes(long bytes) {
            this.CurrentBytes += bytes;
            if (this.CurrentBytes > this.TotalBytes) {
                this._log.InfoFormat("InfoProgress, curr: {0}, total: {1}", this.CurrentBytes, this.TotalBytes);
            }
            if (this.TotalBytes > 0 && this.CurrentBytes > 0) {
                // Remaining time assumes a constant rate: elapsed × remaining bytes / done bytes.
                // Example: 20 s elapsed with 25 of 100 bytes done gives 20000 × 75 / 25 = 60000
                // ms. A count above the total gives a negative estimate, which is logged.
                this.EstimatedTime = TimeSpan.FromMilliseconds(this.WorkTime.TotalMilliseconds * (this.TotalBytes - this.CurrentBytes) / this.CurrentBytes);
                if (this.EstimatedTime < TimeSpan.Zero) {
                    this._log.InfoFormat("Negative EstimatedTime, time: {0}, totalmil: {1}, curr: {2}, total: {3}",
                            this.EstimatedTime, this.WorkTime.TotalMilliseconds, this.CurrentBytes, this.TotalBytes);
                }
            } else {
                this.EstimatedTime = TimeSpan.Zero;
            }
            this.UpdateProgress();
        }
        public void SetBytes(long bytes) {
            this.CurrentBytes = bytes;
            if (this.CurrentBytes > this.TotalBytes) {
                this._log.InfoFormat("InfoProgress, curr: {0}, total: {1}", this.CurrentBytes, this.TotalBytes);
            }
            if( this.TotalBytes > 0 && this.CurrentBytes > 0 ) {
                this.EstimatedTime = TimeSpan.FromMilliseconds(this.WorkTime.TotalMilliseconds * (this.TotalBytes - this.CurrentBytes) / this.CurrentBytes);
                if( this.EstimatedTime < TimeSpan.Zero ) {
                    this._log.InfoFormat("Negative EstimatedTime, time: {0}, totalmil: {1}, curr: {2}, total: {3}",
                            this.EstimatedTime, this.WorkTime.TotalMilliseconds, this.CurrentBytes, this.TotalBytes);
                }
            } else {
                this.EstimatedTime = TimeSpan.Zero;
            }
            this.UpdateProgress();
        }

        private void UpdateProgress() {
            // Percent from 0 to 100, or more if bytes exceed the total; it is 0 when the total is
            // not positive, which avoids dividing by zero.
            this._currentProgress = this.TotalBytes <= 0 ? 0: (this.CurrentBytes * 100.0 ) / this.TotalBytes;
        }

        public virtual ItemProgress Clone() {
            // MemberwiseClone is shallow; the copy shares the logger reference with the original.
            ItemProgress progress = this.MemberwiseClone() as ItemProgress;
            progress.Ticket = Guid.NewGuid();
            return progress;
        }

        /// <summary>
        /// This one is just used for debug, to identify given objects in event calculate
        /// </summary>
        public long GlobalID { 
            get {
                return this._globalID;
            }
        }

        /// <summary>
	    /// This one is just used for debug, to identify given objects in event calculate
	    /// </summary>
        public Guid Ticket { get; protected set; }
	}
}
