/*
 * Raises an event only when it has subscribers: a null handler is skipped, and otherwise it gets
 * empty args or the data wrapped in ContainingEventArgs.
 */
using System;

namespace Shredder.Misc
{
    public static class CSU
    {
        public static void Call(object sender, EventHandler handler)
        {
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }

        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T data)
        {
            if (handler != null)
                handler(sender, new ContainingEventArgs<T>(data));
        }
    }
}
