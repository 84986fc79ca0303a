/*
 * Bundles step, file and overall progress for one wipe run and fans Start, Finish and byte updates
 * out to all three. Clone copies each of them, so a snapshot handed to listeners stays fixed while
 * the worker keeps updating the original.
 */
using System;

namespace ShredderComInterop.Wiper
{
	public class Progress
	{
		public const int PERCENTS = 100;
        public bool IsFailed { get; set; }
        public string CurrentFile;
        public StepProgress StepProgress = new StepProgress();
		public ItemProgress FileProgress = new ItemProgress();
        public ItemProgress OverallProgress = new ItemProgress();
        public void Start()
        {
            this.StepProgress.Start();
            this.FileProgress.Start();
            this.OverallProgress.Start();
        }

        public void Finish()
        {
            this.StepProgress.Finish();
            this.FileProgress.Finish();
            this.OverallProgress.Finish();
        }

        public void AddBytes(long bytes) {
            this.StepProgress.AddBytes(bytes);
            this.FileProgress.AddBytes(bytes);
            this.OverallProgress.AddBytes(bytes);
        }

        /// <summary>
        /// The same absolute count goes to all three; the disk operations set overall progress
        /// separately so it includes earlier drives.
        /// </summary>
        public void SetBytes(long bytes) {
            this.StepProgress.SetBytes(bytes);
            this.FileProgress.SetBytes(bytes);
            this.OverallProgress.SetBytes(bytes);
        }


        public Progress Clone()
        {
            Progress prog = new Progress()
            {
                StepProgress = this.StepProgress.Clone(),
                FileProgress = this.FileProgress.Clone(),
                OverallProgress = this.OverallProgress.Clone(),
                CurrentFile = this.CurrentFile,
                IsFailed = this.IsFailed
            };
            return prog;
        }
	}
}
