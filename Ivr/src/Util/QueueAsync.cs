/*
 * Provides an async FIFO queue: items live in a list guarded by _syncRoot, and an
 * AutoResetEventAsync tells consumers that an item is available. Enqueue sets the event when the
 * list goes from empty to one item. Each dequeue or peek waits on the event, takes the head under
 * the lock, and sets the event again if items remain, so the signal passes from one consumer to
 * the next. EntryRemoved is raised inside the lock for items taken out by dequeue, Remove and
 * DequeueZeroWait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    internal class QueueAsync<T>
    {
        readonly Object _syncRoot = new Object();
        List<T> _queueInternal;
        AutoResetEventAsync _areAsync;

        public event EventHandler<QueueAsyncEntryRemovedEventArgs<T>> EntryRemoved;

        public QueueAsync()
        {
            _queueInternal = new List<T>();
            _areAsync = new AutoResetEventAsync(false);
        }

        public int Count
        {
            get { return _queueInternal.Count; }
        }

        public IEnumerable<T> GetSnaphot()
        {
            lock (_syncRoot)
                return _queueInternal.ToArray();
        }

        public void Enqueue(T item)
        {
            lock (_syncRoot)
            {
                _queueInternal.Add(item);

                // Only the empty-to-one change signals. While items remain, each consumer sets the
                // event again after its take, so adding to a non-empty list needs no Set.
                if (_queueInternal.Count == 1)
                    _areAsync.Set();
            }
        }

        public Task<T> DequeueAsync()
        {
            return DequeueAsync(CancellationToken.None);
        }

        /// <summary>
        /// On timeout the event faults the wait with its TimeoutException, and the returned task
        /// carries that fault.
        /// </summary>
        public Task<T> DequeueAsync(TimeSpan timeOut)
        {
            // Disposed internally - take care
            var cts = new CancellationTokenSourceWrapper(timeOut);

            var task = this.DequeueAsync(cts.Token);
            task.ContinueWith(_ => cts.Dispose());
            return task;
        }

        public Task<T> DequeueAsync(CancellationToken cancelToken)
        {
            return DequeueOrPeek(true, cancelToken);
        }

        public Task<T> PeekAsync()
        {
            return PeekAsync(CancellationToken.None);
        }

        public Task<T> PeekAsync(CancellationToken cancelToken)
        {
            return DequeueOrPeek(false, cancelToken);
        }

        public Task<T> PeekAsync(TimeSpan timeOut)
        {
            // Disposed internally - take care
            var cts = new CancellationTokenSourceWrapper(timeOut);

            var task = this.PeekAsync(cts.Token);
            task.ContinueWith(_ => cts.Dispose());
            return task;
        }

        /// <summary>
        /// A fault from the event wait, whether timeout or cancellation, is copied into the result.
        /// IsCanceled is not checked because the event faults waiters rather than cancelling them.
        /// </summary>
        private Task<T> DequeueOrPeek(bool remove, CancellationToken cancelToken)
        {
            var tcs = new TaskCompletionSource<T>();

            _areAsync.WaitAsync(cancelToken)
               .ContinueWith(t =>
               {
                   if (t.Exception != null)
                   {
                        tcs.TrySetException(t.Exception);
                        return;
                   }

                  lock (_syncRoot)
                  {
                      // The list may have been emptied after the event released this waiter; wait
                      // for the next turn in that case.
                      if (_queueInternal.Count == 0)
                      {
                          // Retries with a fresh wait on the same token, so a consumer that woke
                          // to an empty list queues again behind other waiters. The retry's inner
                          // exceptions are copied so the fault is not wrapped twice.
                          DequeueOrPeek(remove, cancelToken).ContinueWith(r =>
                          {
                              if (r.Exception != null)
                                  tcs.TrySetException(r.Exception.InnerExceptions);
                              else
                                  tcs.TrySetResult(r.Result);
                          });
                          return;
                      }

                      var removedItem = _queueInternal[0];

                      if (remove)
                      {
                          _queueInternal.RemoveAt(0);
                          // Handlers run while _syncRoot is held.
                          if (EntryRemoved != null)
                              EntryRemoved(this, new QueueAsyncEntryRemovedEventArgs<T>(removedItem));
                      }

                      // Passes the signal on while items remain; a peek leaves its item, so it
                      // always passes it on. Example: 3 items and two waiters. The first takes
                      // item 1 and sets the event, the second takes item 2 and sets it, and the
                      // signal stays latched for the next waiter.
                      if (_queueInternal.Count != 0)
                          _areAsync.Set();

                      tcs.TrySetResult(removedItem);
                  }
               });

            return tcs.Task;
        }

        public bool Remove(T item)
        {
            lock (_syncRoot)
            {
                // Removes the first item equal to item, not necessarily the head.
                if (!_queueInternal.Remove(item))
                    return false;

                // Removing the last item must also consume the latched signal, so a later dequeue
                // does not wake to an empty list. A waiter may already hold the signal.
                if (_queueInternal.Count == 0)
                    _areAsync.TryZeroWait();

                if (EntryRemoved != null)
                    EntryRemoved(this, new QueueAsyncEntryRemovedEventArgs<T>(item));

                return true;
            }
        }

        /// <summary>
        /// Returns default(T) when empty, which cannot be told apart from a queued default value.
        /// It calls Remove under the same lock (Monitor is re-entrant). Remove drops the first
        /// equal item, which is the head itself, raises EntryRemoved, and consumes the latched
        /// signal when the list becomes empty.
        /// </summary>
        public T DequeueZeroWait()
        {
            lock (_syncRoot)
            {
                if (_queueInternal.Count == 0)
                    return default(T);

                var item = _queueInternal[0];
                this.Remove(item);
                return item;
            }
        }
    }

    internal class QueueAsyncEntryRemovedEventArgs<T> : EventArgs
    {
        private T _entry;
        public T Entry
        {
            get { return _entry; }
        }

        public QueueAsyncEntryRemovedEventArgs(T entry)
        {
            _entry = entry;
        }
    }
}
