/*
 * Pairs a scan operation with the cancellation token given at construction; the constructor leaves
 * the public operation field null.
 */
using System.Threading;

namespace ShredderComInterop.Undeleter
{
    class UndeleteMultiScanOperationContext
    {
        public UndeleteMultiScanOperation operation;
        // ReSharper disable once InconsistentNaming
        internal CancellationToken _cancellationToken;
        public UndeleteMultiScanOperationContext(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }
    }
}
