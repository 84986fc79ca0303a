/*
 * The four license states; a fresh install reports IsEvaluation in LicenseTests.
 */
namespace ShredderComInterop.Wiper {
    public enum LicenseState {
        Registered,
        Expired,
        IsEvaluation,
        IsLimited
    }
}
