/*
 * A wipe started with RunWorkerAsync, which can be stopped, paused and resumed, and reports
 * progress, each shredded item, completion and trials left.
 */
using System;
using System.ComponentModel;

namespace ShredderComInterop.Wiper {
    public interface IWipeOperation : IDisposable {
        event Action<Progress> OnProgress;
        event Action<Progress, int> OnFileShredded;
        event Action<RunWorkerCompletedEventArgs> OnCompleted;
        event Action<int> OnTrialCountUpdate;

        void RunWorkerAsync();
        void Stop();
        void Pause();
        void Resume();
    }
}
