/*
 * Returns a reference unchanged, or throws ArgumentNullException naming "value" when it is null.
 */
using System;

namespace Shredder.Misc
{
    public static class Verify
    {
        public static T CheckNull<T>(T value) where T : class
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            return value;
        }
    }
}
