/*
 * Classifies wipe statuses: Unknown, Starting, Sucess, PauseShredding and ResumeShredding are not
 * failures, and every other value, including InvalidStatus, is.
 */
using ShredderCOM.net;

namespace ShredderComInterop.Wiper
{
	public static class WipeStatusHelper
	{
		public static bool IsFailed(this WipeStatus status)
		{
            if( status == WipeStatus.Unknown || status == WipeStatus.Starting || status == WipeStatus.Sucess ||
               status == WipeStatus.PauseShredding || status == WipeStatus.ResumeShredding ) {
                return false;
            }
            return true;
		}
    }
}
