/*
 * Event args that carry one value in Data, set only through the constructor, plus the matching
 * handler delegate.
 */
using System;

namespace Shredder.Misc
{
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

    public class ContainingEventArgs<T> : EventArgs
    {
        public ContainingEventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }
}
