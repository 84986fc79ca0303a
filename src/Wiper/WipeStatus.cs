/*
 * Status of one wipe item, read by the tests from each item's progress reports.
 */
namespace ShredderComInterop.Wiper {
    public enum WipeStatus {
        Unknown,
        Starting,
        Sucess,
        NotCompleted,
        Userbreak,
        Cancel,
        FileLocked,
        PauseShredding,
        ResumeShredding,
        InvalidStatus
    }
}
