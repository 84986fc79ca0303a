// Stand-in for the shredding engine's COM interop assembly, which can't be had here:
// the interfaces that the engine object answers to.
using System;

namespace ShredderCOM.net {
    public interface IShredder {
        void WipeDisk(string drive, out int result);
        void WipeEntireDisk(string drive, out int result);
        void Stop();
        void Pause();
        void Resume();
    }

    public interface Shredder : IShredder {
        event Action<ProgressInfo> OnProgress;
        event Action<statusInfo> OnStatus;
        event Action OnComplete;
    }
}
