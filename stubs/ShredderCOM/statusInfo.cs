// Stand-in for the status record of the shredding engine's COM interop assembly, which can't be had here.
namespace ShredderCOM.net {
    public class statusInfo {
        readonly int _status;
        readonly string _source;
        readonly string _description;

        internal statusInfo(int status, string source, string description) {
            this._status = status;
            this._source = source;
            this._description = description;
        }

        public int GetStatus() {
            return this._status;
        }

        public string GetSourceName() {
            return this._source;
        }

        public string GetProcessName() {
            return string.Empty;
        }

        public string GetDescription() {
            return this._description;
        }
    }
}
