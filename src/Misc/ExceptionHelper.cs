/*
 * Turns a nonzero engine result into a COMException whose error code is that result, and logs an
 * exception with its message through log4net at Error level.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace ShredderComInterop.Misc {
    public static class ExceptionHelper {
        static readonly ILog _log = LogManager.GetLogger(typeof(ExceptionHelper));

        public static void HandleErrorResult(int result) {
            if( result != 0 ) {
                throw new COMException(string.Format("The engine failed with error {0}.", result), result);
            }
        }

        public static void Trace(this Exception ex) {
            _log.Error(ex.Message, ex);
        }
    }
}
