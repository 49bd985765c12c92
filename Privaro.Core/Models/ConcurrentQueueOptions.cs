/*
 * Settings for the queue wrapper: concurrency limit and duplicate-rejection predicate, both unset
 * by default.
 */
using System;
using System.Collections.Generic;

namespace Privaro.Core.Models
{
    public class ConcurrentQueueOptions<T>
    {
        public int? MaxConcurrentRunning { get; set; } = null;

        public Func<IEnumerable<T>, T, T, bool> EnqueueExistsPredicate { get; set; } = null;
    }
}
