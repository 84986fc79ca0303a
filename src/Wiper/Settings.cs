/*
 * Settings given to the wipe operations; this class declares no members.
 */
namespace ShredderComInterop.Wiper {
    public class Settings {
    }
}
