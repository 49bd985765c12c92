/*
 * Runs each enqueued item's callback on the thread pool, fed by one background consumer thread
 * that drains a blocking queue. Enqueue can drop items that the options predicate reports as
 * already queued, and adds under a lock. The consumer takes a semaphore slot before starting each
 * task, and the task returns it when its callback ends, so at most MaxConcurrentRunning callbacks
 * run at once (one when unset). If the consuming loop throws, it restarts after an exponential
 * backoff. Dispose cancels, stops the thread and waits for running tasks before freeing resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privaro.Core.Interfaces;
using Privaro.Core.Models;
using NLog;

namespace Privaro.Core.Wrappers
{
    public class AutoConcurrentQueueWrapper<QueueItemType, ItemType> : IDisposable where QueueItemType : IQueueItem<ItemType>
    {
        private readonly BlockingCollection<QueueItemType> _queue;
        private readonly ConcurrentQueueOptions<QueueItemType> _options;
        private readonly SemaphoreSlim _concurrencyLimiter;
        private readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        /// <summary>
        /// Tasks started but not yet finished, keyed by worker id; each task removes itself, and
        /// Dispose waits on whatever remains.
        /// </summary>
        private readonly ConcurrentDictionary<long, Task> _inFlight = new ConcurrentDictionary<long, Task>();
        private readonly object _enqueueLock = new object();
        /// <summary>
        /// Set by Dispose so that a backoff wait in HandleDequeueFailure ends at once and the
        /// consumer exits.
        /// </summary>
        private readonly ManualResetEventSlim _stopSignal = new ManualResetEventSlim(false);

        private Thread _consumerThread;
        private const int BaseRestartDelayMs = 500;
        private const int MaxRestartDelayMs = 30000;
        /// <summary>
        /// A failure after more than a minute of running resets the backoff count.
        /// </summary>
        private readonly TimeSpan _healthyRunThreshold = TimeSpan.FromMinutes(1);

        private readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private long _workerId = 0;

        private volatile bool _isDisposed = false;

        public AutoConcurrentQueueWrapper() : this(new ConcurrentQueueOptions<QueueItemType>())
        {
        }

        public AutoConcurrentQueueWrapper(ConcurrentQueueOptions<QueueItemType> options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _queue = new BlockingCollection<QueueItemType>(new ConcurrentQueue<QueueItemType>());

            // A missing, zero or negative limit falls back to one callback at a time.
            if (options.MaxConcurrentRunning.HasValue && options.MaxConcurrentRunning.Value > 0)
            {
                var max = options.MaxConcurrentRunning.Value;
                _concurrencyLimiter = new SemaphoreSlim(max, max);
            }
            else
            {
                _concurrencyLimiter = new SemaphoreSlim(1, 1);
            }

            // The consumer starts here, so items are processed as soon as they are enqueued.
            StartConsumer();
        }

        public virtual void Enqueue(QueueItemType queueItem)
        {
            // Items that are null, or whose payload is null, are silently dropped.
            if (queueItem == null || queueItem.Item == null) return;

            lock (_enqueueLock)
            {
                // The predicate gets the whole queue, one existing item and the new item; any true
                // result rejects the new one. The lock keeps the check and the add together, so
                // two callers cannot both pass it. Items already taken by the consumer have left
                // the queue and are not compared.
                if (_options.EnqueueExistsPredicate != null && _queue.Any(item => _options.EnqueueExistsPredicate(_queue, item, queueItem))) { return; }

                if (!_queue.IsAddingCompleted) { _queue.Add(queueItem); }
            }
        }

        public virtual void Enqueue(IEnumerable<QueueItemType> queueItems)
        {
            if (queueItems == null) { return; }

            foreach (var queueItem in queueItems) { Enqueue(queueItem); }
        }

        /// <summary>
        /// Only items still waiting in the queue are found, not ones already handed to a task.
        /// </summary>
        public virtual bool Exists(QueueItemType queueItem)
        {
            return _queue.Contains(queueItem);
        }

        public virtual bool Exists(ItemType item)
        {
            return _queue.Any(x => x.Item != null && x.Item.Equals(item));
        }

        public virtual int Count()
        {
            return _queue.Count;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private void StartConsumer()
        {
            _consumerThread = new Thread(RunConsumer)
            {
                IsBackground = true,
                Name = nameof(AutoConcurrentQueueWrapper<QueueItemType, ItemType>) + " consumer"
            };
            _consumerThread.Start();
        }

        private void RunConsumer()
        {
            var consecutiveFailures = 0;
            // Loops only while TryDequeue asks for a restart; a normal end or a cancellation stops
            // the thread.
            while (!_isDisposed && !_shutdownCts.IsCancellationRequested && TryDequeue(ref consecutiveFailures)) { }
        }

        private bool TryDequeue(ref int consecutiveFailures)
        {
            var loopStarted = DateTime.UtcNow;

            try
            {
                Dequeue();
                // Dequeue returns normally only once the queue is completed and empty, so the
                // consumer stops.
                return false;
            }
            catch (OperationCanceledException) { return false; }
            catch (ObjectDisposedException) { return false; }
            catch (Exception ex)
            {
                return HandleDequeueFailure(ex, loopStarted, ref consecutiveFailures);
            }
        }

        private bool HandleDequeueFailure(Exception ex, DateTime loopStarted, ref int consecutiveFailures)
        {
            if (_isDisposed || _shutdownCts.IsCancellationRequested) { return false; }

            Logger.Warn(ex, "An error occured while dequeuing an item");

            // The backoff count resets when the failed run lasted longer than the threshold, so
            // only quick repeated failures lengthen the delay.
            if (DateTime.UtcNow - loopStarted > _healthyRunThreshold) { consecutiveFailures = 0; }

            consecutiveFailures++;
            // Wait returns true when Dispose sets the signal, so the consumer stops instead of
            // restarting.
            return !_stopSignal.Wait(ComputeRestartDelayMs(consecutiveFailures));
        }

        private static int ComputeRestartDelayMs(int consecutiveFailures)
        {
            // One failure gives 500 ms and three give 2000 ms. From seven on, 500 × 64 = 32000 is
            // capped to 30000. Capping the exponent at 6 also keeps the shift small.
            var exponent = Math.Min(consecutiveFailures - 1, 6);
            return Math.Min(MaxRestartDelayMs, BaseRestartDelayMs * (1 << exponent));
        }

        protected virtual void Dequeue()
        {
            foreach (var queueItem in _queue.GetConsumingEnumerable(_shutdownCts.Token))
            {
                var acquired = false;
                try
                {
                    if (_concurrencyLimiter != null)
                    {
                        // Blocks the consumer while the limit is reached, so later items stay
                        // queued until a callback finishes.
                        _concurrencyLimiter.Wait(_shutdownCts.Token);
                        acquired = true;
                    }

                    var id = Interlocked.Increment(ref _workerId);

                    // The task is created unstarted and recorded in _inFlight before Start, so its
                    // own TryRemove cannot run before the entry exists.
                    var task = new Task(() =>
                    {
                        Process(queueItem, id);
                    });
                    _inFlight[id] = task;
                    task.Start(TaskScheduler.Default);
                    // The started task now owns the slot and releases it in Process, so the catch
                    // blocks must not release it again.
                    acquired = false;
                }
                catch (OperationCanceledException)
                {
                    if (acquired) { _concurrencyLimiter.Release(); }
                    // Rethrown so that TryDequeue ends the consumer on shutdown.
                    throw;
                }
                catch (Exception ex)
                {
                    if (acquired) { _concurrencyLimiter.Release(); }
                    // Any other error skips only this item; its slot is returned and the loop goes
                    // on.
                    Logger.Warn(ex, "Failed to process a queueItem");
                }
            }
        }

        private void Process(QueueItemType queueItem, long id)
        {
            try
            {
                queueItem?.Callback?.Invoke(queueItem.Item);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "An error occured while calling a queue item's callback");
            }
            finally
            {
                // Runs even when the callback throws, so every started task leaves _inFlight and
                // frees its semaphore slot.
                _inFlight.TryRemove(id, out _);
                _concurrencyLimiter?.Release();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed) { return; }

            _isDisposed = true;

            if (disposing)
            {
                // Order matters. Cancelling and completing the queue ends the consuming loop, and
                // setting the signal cuts a backoff wait short. Joining the thread then ensures no
                // new task starts after _inFlight is snapshotted.
                _shutdownCts.Cancel();
                _queue.CompleteAdding();
                _stopSignal.Set();
                _consumerThread?.Join();

                try
                {
                    // Waits for running callbacks, which still release the semaphore, before it is
                    // disposed below.
                    Task.WaitAll(_inFlight.Values.ToArray());
                }
                catch (AggregateException ex)
                {
                    Logger.Warn(ex, "An error occured while waiting for last queue elements to finish");
                }

                _queue.Dispose();
                _concurrencyLimiter?.Dispose();
                _stopSignal.Dispose();
                _shutdownCts.Dispose();
            }
        }
    }
}
