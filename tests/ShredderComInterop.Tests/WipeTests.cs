/*
 * Tests the wipe operations end to end, using the temp folder and the root as items. Run hooks an
 * operation's events and starts it, collecting every progress report and trials-left count; Wait
 * blocks up to 30 seconds for OnCompleted, and Statuses picks the status codes reported for one
 * item by its number. The tests check free-space and whole-disk byte totals, the trial limit,
 * pausing and resuming both the engine and the worker thread, stopping, and an item that does not
 * exist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using ShredderComInterop.Wiper;
using Xunit;

namespace ShredderComInterop.Tests
{
    public class WipeTests
    {
        static readonly string Temp = Path.GetTempPath();

        class Run
        {
            /// <summary>
            /// Progress is locked both where it is filled and where Statuses reads it, because the
            /// event handler and the test thread may run at once.
            /// </summary>
            public readonly List<Progress> Progress = new List<Progress>();
            public readonly List<int> Trials = new List<int>();
            /// <summary>
            /// Stays null until OnCompleted fires, which the pause tests use to show that the wipe
            /// is still held.
            /// </summary>
            public RunWorkerCompletedEventArgs Completed;
            readonly ManualResetEventSlim _done = new ManualResetEventSlim();

            /// <summary>
            /// Handlers are hooked before RunWorkerAsync so no early report is missed; onProgress
            /// runs inside the event after the report is stored, so blocking in it holds up the
            /// reporting thread.
            /// </summary>
            public Run(IWipeOperation operation, Action<Progress> onProgress = null)
            {
                operation.OnProgress += p =>
                {
                    lock (Progress)
                        Progress.Add(p);
                    onProgress?.Invoke(p);
                };
                operation.OnTrialCountUpdate += Trials.Add;
                operation.OnCompleted += e => { Completed = e; _done.Set(); };
                operation.RunWorkerAsync();
            }

            public Run Wait()
            {
                // The 30-second bound makes a wipe that hangs fail the test instead of stalling
                // the run.
                Assert.True(_done.Wait(TimeSpan.FromSeconds(30)), "the wipe did not complete");
                return this;
            }

            public IEnumerable<WipeStatus> Statuses(int item)
            {
                lock (Progress)
                    return Progress.Where(p => p.FileProgress.CurrentNumber == item).Select(p => p.FileProgress.StatusCode).ToList();
            }
        }

        [Fact]
        public void FreeSpaceWipeGoesThroughEveryItemToTheDrivesFreeSpace()
        {
            // Slack is 1% of the disk, allowed because free space changes during the run: with 50
            // GB free on a 200 GB disk, the total for the two items must lie between 96 and 104
            // GB.
            long free = new DriveInfo("/").TotalFreeSpace, slack = new DriveInfo("/").TotalSize / 100;
            var run = new Run(new DiskWipeOperation(new WipeMethod(), new Settings(), new[] { Temp, "/" })).Wait();

            Assert.Null(run.Completed.Error);
            Assert.False(run.Completed.Cancelled);
            Assert.Equal(WipeStatus.Sucess, run.Statuses(0).Last());
            Assert.Equal(WipeStatus.Sucess, run.Statuses(1).Last());
            var overall = run.Progress.Last().OverallProgress;
            Assert.InRange(overall.TotalBytes, 2 * (free - slack), 2 * (free + slack));
            // The highest CurrentBytes reported must reach the total, so every counted byte is
            // expected to be wiped.
            Assert.Equal(overall.TotalBytes, run.Progress.Max(p => p.OverallProgress.CurrentBytes));
            // One trials-left report per wiped item, dropping by one each time.
            Assert.Equal(new[] { 4, 3 }, run.Trials);
        }

        [Fact]
        public void EntireDiskWipeCountsTheWholeDisk()
        {
            var run = new Run(new EntireDiskWipeOperation(new WipeMethod(), new Settings(), new[] { Temp })).Wait();

            Assert.Null(run.Completed.Error);
            Assert.Equal(WipeStatus.Sucess, run.Statuses(0).Last());
            var overall = run.Progress.Last().OverallProgress;
            // For a whole-disk wipe the total is expected to be the size of the disk holding "/",
            // not its free space.
            Assert.Equal(new DriveInfo("/").TotalSize, overall.TotalBytes);
            Assert.Equal(overall.TotalBytes, run.Progress.Max(p => p.OverallProgress.CurrentBytes));
        }

        [Fact]
        public void ItemsPastTheTrialsLeftAreNotWiped()
        {
            // Six items with five trials left: items 0 to 4 succeed, item 5 never reports Sucess
            // and ends NotCompleted, and the count reaches 0.
            var run = new Run(new DiskWipeOperation(new WipeMethod(), new Settings(), Enumerable.Repeat(Temp, 6).ToArray())).Wait();

            for (int item = 0; item < 5; item++)
                Assert.Equal(WipeStatus.Sucess, run.Statuses(item).Last());
            Assert.DoesNotContain(WipeStatus.Sucess, run.Statuses(5));
            Assert.Equal(WipeStatus.NotCompleted, run.Statuses(5).Last());
            Assert.Equal(new[] { 4, 3, 2, 1, 0 }, run.Trials);
        }

        [Fact]
        public void PauseHoldsTheWipeUntilResume()
        {
            var started = new ManualResetEventSlim();
            var pauseCalled = new ManualResetEventSlim();
            var paused = new ManualResetEventSlim();
            var operation = new DiskWipeOperation(new WipeMethod(), new Settings(), new[] { Temp });
            // The first report blocks the worker until Pause has been called, so the wipe can't
            // finish before Pause takes effect; the handler then signals once a PauseShredding
            // report arrives.
            var run = new Run(operation, p =>
            {
                if (!started.IsSet)
                {
                    started.Set();
                    pauseCalled.Wait();
                }
                if (p.FileProgress.StatusCode == WipeStatus.PauseShredding)
                    paused.Set();
            });
            Assert.True(started.Wait(TimeSpan.FromSeconds(30)));
            operation.Pause();
            pauseCalled.Set();
            Assert.True(paused.Wait(TimeSpan.FromSeconds(30)));
            // The sleep gives a wipe that ignored the pause time to complete, which would set
            // Completed.
            Thread.Sleep(100);
            Assert.Null(run.Completed);
            operation.Resume();
            run.Wait();

            var statuses = run.Statuses(0).ToList();
            // IndexOf gives -1 for a missing status, so a missing ResumeShredding fails this
            // check.
            Assert.True(statuses.IndexOf(WipeStatus.PauseShredding) < statuses.IndexOf(WipeStatus.ResumeShredding));
            Assert.Equal(WipeStatus.Sucess, statuses.Last());
        }

        [Fact]
        public void PauseThreadHoldsTheNextItemUntilResumeThread()
        {
            var paused = new ManualResetEventSlim();
            var operation = new DiskWipeOperation(new WipeMethod(), new Settings(), new[] { Temp, Temp });
            var run = new Run(operation, p =>
            {
                // The first report with bytes on item 0 calls PauseThread from inside the handler;
                // item 1 must then report nothing for 500 ms and succeed only after ResumeThread.
                if (!paused.IsSet && p.FileProgress.CurrentBytes > 0)
                {
                    operation.PauseThread();
                    paused.Set();
                }
            });
            Assert.True(paused.Wait(TimeSpan.FromSeconds(30)));
            Thread.Sleep(500);
            Assert.Null(run.Completed);
            Assert.Empty(run.Statuses(1));
            operation.ResumeThread();
            run.Wait();

            Assert.Equal(WipeStatus.Sucess, run.Statuses(1).Last());
        }

        [Fact]
        public void StopEndsTheWipeAndBreaksTheItemsNotDone()
        {
            Thread stopper = null;
            var operation = new DiskWipeOperation(new WipeMethod(), new Settings(), new[] { Temp, Temp, Temp });
            var run = new Run(operation, p =>
            {
                // Stop runs on its own thread while this handler sleeps 200 ms and holds the
                // reporting thread, and the Join below checks that Stop still returns.
                if (stopper == null && p.FileProgress.CurrentBytes > 0)
                {
                    stopper = new Thread(operation.Stop);
                    stopper.Start();
                    Thread.Sleep(200);
                }
            }).Wait();

            Assert.True(stopper.Join(TimeSpan.FromSeconds(5)), "Stop did not return");
            Assert.True(run.Completed.Cancelled);
            // Every item, including those never started, must end with Userbreak.
            for (int item = 0; item < 3; item++)
                Assert.Equal(WipeStatus.Userbreak, run.Statuses(item).Last());
        }

        [Fact]
        public void AMissingItemIsAnErrorButTheOthersAreWiped()
        {
            // The missing path comes first, so a success for item 1 shows that an item's error
            // does not end the run, though Completed still carries an error.
            var run = new Run(new DiskWipeOperation(new WipeMethod(), new Settings(), new[] { "/no/such/drive", Temp })).Wait();

            Assert.NotNull(run.Completed.Error);
            Assert.DoesNotContain(WipeStatus.Sucess, run.Statuses(0));
            Assert.Equal(WipeStatus.Sucess, run.Statuses(1).Last());
        }
    }
}
