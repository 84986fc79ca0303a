/*
 * The wipe method given to a wipe operation; it declares no members.
 */
namespace ShredderComInterop.Wiper {
    public class WipeMethod {
    }
}
