// Stand-in for the progress record of the shredding engine's COM interop assembly, which can't be had here.
namespace ShredderCOM.net {
    public class ProgressInfo {
        readonly int _step;
        readonly int _steps;

        internal ProgressInfo(int step, int steps) {
            this._step = step;
            this._steps = steps;
        }

        // each report closes a whole pass
        public double GetStepProgress() {
            return 1.0;
        }

        public int GetStepNumber() {
            return this._step;
        }

        public int GetStepCount() {
            return this._steps;
        }

        public double GetCumulativeProgress() {
            return (double)this._step / this._steps;
        }
    }
}
