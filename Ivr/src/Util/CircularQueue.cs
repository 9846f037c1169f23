/*
 * A bounded FIFO over Queue<T>: when an Add finds the queue full, it drops a batch of the oldest
 * items before enqueuing, so the count never exceeds maxSize. Add, Remove, Clear and the snapshot
 * methods lock the inner queue, and the snapshots return copies as arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ivr.Util
{
    internal class CircularQueue<T>
    {
        private Queue<T> _internalQueue;
        private int _maxSize;
        private int _removeWhenFull;

        public CircularQueue(int maxSize)
        {
            if (maxSize <= 0)
                throw new ArgumentException("Illegal maxSize");

            _maxSize = maxSize;
            // The batch dropped on overflow is a tenth of the capacity, with a minimum of one. For
            // example, maxSize 25 gives 2, and maxSize 5 gives 0, which is raised to 1.
            _removeWhenFull = maxSize / 10;
            if (_removeWhenFull == 0)
                _removeWhenFull = 1;
            _internalQueue = new Queue<T>(maxSize);
        }

        public int MaxSize
        {
            get { return _maxSize; }
        }

        public int Count
        {
            get { return _internalQueue.Count; }
        }

        public void Add(T item)
        {
            lock (_internalQueue)
            {
                // An equality test is enough because Add is the only way to grow and it never
                // passes _maxSize. Example: maxSize 100 and full, so the 10 oldest are dropped and
                // the new item makes 91.
                if (_internalQueue.Count == _maxSize)
                {
                    for (int i = 0; i < _removeWhenFull; i++)
                        _internalQueue.Dequeue();
                }
                _internalQueue.Enqueue(item);
            }
        }

        public T Remove()
        {
            lock (_internalQueue)
                return _internalQueue.Dequeue(); // will throw if empty
        }

        public T[] ToArray()
        {
            lock (_internalQueue)
                return _internalQueue.ToArray();
        }

        public T[] ToReverseArray()
        {
            lock (_internalQueue)
                return _internalQueue.Reverse().ToArray();
        }

        public T[] ToFilteredArray(Func<T, bool> filter)
        {
            lock (_internalQueue)
                return _internalQueue.Where(filter).ToArray();
        }

        public T[] ToFilteredRangeArray(Func<T, bool> filter, int count)
        {
            // SkipWhile skips only the leading run of items that match. Take then returns up to
            // count items starting from the first item that does not match, whatever the items
            // after it are.
            lock (_internalQueue)
                return _internalQueue.SkipWhile(filter).Take(count).ToArray();
        }

        public T FirstOrDefault()
        {
            lock (_internalQueue)
                return _internalQueue.FirstOrDefault();
        }

        public T LastOrDefault()
        {
            lock (_internalQueue)
                return _internalQueue.LastOrDefault();
        }

        public void Clear()
        {
            lock (_internalQueue)
                _internalQueue.Clear();
        }
    }
}
