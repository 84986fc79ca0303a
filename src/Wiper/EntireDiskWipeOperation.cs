/*
 * Follows the same byte-based progress flow as the free-space wipe, but each listed drive is wiped
 * whole, so per-drive and overall totals come from total drive size rather than free space. The
 * constructor fills the size table, and WipeAction prepares the totals and the session count
 * before each drive. onProgress scales the engine's cumulative value to bytes.
 */
using System;
using System.IO;
using ShredderCOM.net;
using ShredderComInterop.Misc;

namespace ShredderComInterop.Wiper {
	public class EntireDiskWipeOperation : BaseWipeOperation {
        long[] _fileSize;
        long _totalSize;
        long _shreddedBytesInSession = 0;
        double _actionPercent = 0;

		public EntireDiskWipeOperation(WipeMethod method, Settings settings, string[] itemsToWipe) :
			base(method, settings, itemsToWipe, (s, f) => {
				int result;
				// Backslashes are stripped so E:\ is passed as E:, and the result code goes
				// through HandleErrorResult, which runs on the worker thread inside DoWorkAction's
				// try block.
				s.WipeEntireDisk(f.Replace("\\", ""), out result);
				ExceptionHelper.HandleErrorResult(result);
			}){

            this._totalSize = 0;
            this._fileSize = new long[itemsToWipe.Length];
			for(int i = 0; i < itemsToWipe.Length; i++){
				// Only the first character is used as the drive name; TotalSize counts the whole
				// volume.
				var info = new DriveInfo(itemsToWipe[i].Substring(0, 1));
                this._totalSize += info.TotalSize;
                this._fileSize[i] = info.TotalSize;
			}
            this._progress.OverallProgress.TotalBytes = this._totalSize;
		}

        protected override void WipeAction(string item) {
            _actionPercent = 0;
            this._progress.StepProgress.TotalBytes = this._progress.FileProgress.TotalBytes = this._fileSize[this._progress.FileProgress.CurrentNumber];
            // Completed drives accumulate before the next one starts, so overall progress is the
            // earlier totals plus the current bytes.
            if (this._progress.FileProgress.CurrentNumber > 0) {
                this._shreddedBytesInSession += this._fileSize[this._progress.FileProgress.CurrentNumber - 1];
            }

            base.WipeAction(item);
        }

        protected override void onProgress(ShredderCOM.net.ProgressInfo progress) {
            base.onProgress(progress);
            // Non-increasing cumulative values are dropped; _actionPercent restarts at 0 for each
            // drive.
            if (this._actionPercent >= progress.GetCumulativeProgress()) {
                Log.Info(string.Format("The Hell GetCumulativeProgress say {0}%, before was {1}%, ignored", progress.GetCumulativeProgress(), this._actionPercent));
                return;
            }
            this._actionPercent = progress.GetCumulativeProgress();
            // Example: a value of 0.25 on a 200 GB drive gives 50 GB for step and file progress.
            var bytes = (long)(this._fileSize[this._progress.FileProgress.CurrentNumber] * this._actionPercent);

            Log.Info(string.Format("EntireDiskWipeOperation Progress: cumulative {0}%, bytes {1}, current bytes: {2}/{3}, {4}%",
                   this._actionPercent, bytes, this._progress.FileProgress.CurrentBytes, this._progress.FileProgress.TotalBytes, this._progress.FileProgress.CurrentProgress));
        
            this._progress.StepProgress.SetBytes(bytes);
            this._progress.FileProgress.SetBytes(bytes);
            this._progress.OverallProgress.SetBytes(this._shreddedBytesInSession + bytes);

            this.NotifyProgress(this._progress.Clone());
            Log.Info(string.Format("EntireDiskWipeOperation Progress: step: {0}%, {1}, overral: {2}%, {3} ", this._progress.FileProgress.CurrentProgress, this._progress.FileProgress.CurrentBytes, this._progress.OverallProgress.CurrentProgress, this._progress.OverallProgress.TotalBytes));
        }
	}
}
