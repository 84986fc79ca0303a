// Stand-in for the shredding engine object of its COM interop assembly, which can't be had here.
// It writes nothing to any disk: a wipe only waits through its passes and reports them, and the
// licence is an evaluation install that was never registered and can't be.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ShredderCOM.net {
    public class ShredderClass : Shredder {
        const int Passes = 3;
        const int Trials = 5;
        const int PathNotFound = 3;
        // the engine's status numbers, as the library's WipeStatus names them
        const int Sucess = 2, Userbreak = 4, PauseShredding = 7, ResumeShredding = 8;

        volatile bool _stopped;
        readonly ManualResetEventSlim _running = new ManualResetEventSlim(true);
        string _serial;
        string _mailbox;

        public event Action<ProgressInfo> OnProgress;
        public event Action<statusInfo> OnStatus;
        public event Action OnComplete;

        public void WipeDisk(string drive, out int result) {
            this.Wipe(drive, out result);
        }

        public void WipeEntireDisk(string drive, out int result) {
            this.Wipe(drive, out result);
        }

        public void Stop() {
            this._stopped = true;
            this._running.Set();
        }

        public void Pause() {
            this._running.Reset();
        }

        public void Resume() {
            this._running.Set();
        }

        void Wipe(string drive, out int result) {
            result = Directory.Exists(drive) ? 0 : PathNotFound;
            if( result != 0 ) {
                return;
            }
            for( int pass = 1; pass <= Passes && !this.Halted(drive); pass++ ) {
                Thread.Sleep(20);
                this.OnProgress?.Invoke(new ProgressInfo(pass, Passes));
            }
            this.Report(this._stopped ? Userbreak : Sucess, drive);
            this.OnComplete?.Invoke();
        }

        bool Halted(string drive) {
            if( !this._running.IsSet && !this._stopped ) {
                this.Report(PauseShredding, drive);
                this._running.Wait();
                if( !this._stopped ) {
                    this.Report(ResumeShredding, drive);
                }
            }
            return this._stopped;
        }

        void Report(int status, string drive) {
            this.OnStatus?.Invoke(new statusInfo(status, drive, status == Userbreak ? "Stopped by the user." : string.Empty));
        }

        public void GetLicenseState(out int trials, out DateTime expireDate) {
            trials = Trials;
            expireDate = DateTime.MinValue;
        }

        public int IsTrialSupported() {
            return 1;
        }

        public void SetLicenseNumber(string serial, string mailbox) {
            if( string.IsNullOrEmpty(serial) ) {
                throw new COMException("License is invalid");
            }
            this._serial = serial;
            this._mailbox = mailbox;
        }

        public int GetLicenseRequest(out string installKey, out string serial, out string mailbox, out string sign) {
            installKey = Hash(Environment.MachineName);
            serial = this._serial;
            mailbox = this._mailbox;
            sign = Hash(installKey + serial + mailbox);
            return 0;
        }

        // this install accepts no licence
        public int SetLicense(string license) {
            return 1;
        }

        static string Hash(string text) {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
