/*
 * Unit tests for the wipe progress types: which WipeStatus values count as failed, how byte counts
 * become percentages, that Clone keeps the failed flag, and what Finish does to an item's status
 * and bytes.
 */
using System;
using System.Linq;
using ShredderComInterop.Wiper;
using Xunit;

namespace ShredderComInterop.Tests
{
    public class ProgressTests
    {
        [Fact]
        public void OnlyUnknownStartingSuccessPauseAndResumeAreNotFailures()
        {
            var notFailed = new[] { WipeStatus.Unknown, WipeStatus.Starting, WipeStatus.Sucess, WipeStatus.PauseShredding, WipeStatus.ResumeShredding };
            // Every enum value is checked, so a WipeStatus added later must count as failed unless
            // it is also added to notFailed.
            foreach (WipeStatus status in Enum.GetValues(typeof(WipeStatus)))
                Assert.Equal(!notFailed.Contains(status), status.IsFailed());
        }

        [Fact]
        public void BytesGiveThePercentOfTheTotal()
        {
            var progress = new Progress();
            progress.Start();
            progress.FileProgress.TotalBytes = 400;
            // SetBytes(100) then AddBytes(200) gives 300 of 400 bytes, which is 75%; overall
            // progress is expected to stay at 0.
            progress.SetBytes(100);
            progress.AddBytes(200);
            Assert.Equal(300, progress.FileProgress.CurrentBytes);
            Assert.Equal(75.0, progress.FileProgress.CurrentProgress);
            Assert.Equal(0, progress.OverallProgress.CurrentProgress);
        }

        [Fact]
        public void ACloneOfAFailedProgressIsFailed()
        {
            Assert.True(new Progress { IsFailed = true }.Clone().IsFailed);
        }

        [Fact]
        public void FinishTurnsStartingIntoNotCompletedAndSuccessIntoAHundredPercent()
        {
            // An item finished straight after Start is expected to end NotCompleted at 0%, while
            // one marked Sucess first is filled to its 10 of 10 bytes, 100%.
            var started = new ItemProgress { TotalBytes = 10 };
            started.Start();
            started.Finish();
            Assert.Equal(WipeStatus.NotCompleted, started.StatusCode);
            Assert.Equal(0, started.CurrentProgress);

            var done = new ItemProgress { TotalBytes = 10 };
            done.Start();
            done.StatusCode = WipeStatus.Sucess;
            done.Finish();
            Assert.Equal(10, done.CurrentBytes);
            Assert.Equal(100, done.CurrentProgress);
        }
    }
}
