/*
 * A queued payload paired with the callback that later receives it.
 */
using System;

namespace Privaro.Core.Interfaces
{
    public interface IQueueItem<T>
    {
        T Item { get; set; }

        Action<T> Callback { get; set; }
    }
}
