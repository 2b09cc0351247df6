/*
 * A thread-safe list of QueueItem<T>, guarded by one lock. Items are added at the end and taken
 * from the front by a rule that lets replaceable items be passed over. Enqueue, Remove, Clear and
 * DequeueNext change the list under the lock, then log and raise Changed after the lock is
 * released. PeekNext applies the same selection as DequeueNext but leaves the list unchanged.
 * RestoreItems appends stored items and raises no event.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.Queue
{
    public class ProcessingQueue<T>
    {
        private static readonly PluginLogger _logger =
            new PluginLogger($"{nameof(ProcessingQueue<T>)}<{typeof(T).Name}>");

        /// <summary>
        /// Every read and write of items takes this lock. The Count shown in log messages is read
        /// after the lock has been released, so another thread may already have changed it.
        /// </summary>
        private readonly object sync = new object();
        private readonly List<QueueItem<T>> items = new List<QueueItem<T>>();

        public event EventHandler Changed;

        public ProcessingQueue()
        {
            _logger.Info("Queue created", ".ctor");
        }

        public int Count
        {
            get
            {
                lock (sync)
                {
                    return items.Count;
                }
            }
        }

        public bool IsEmpty
        {
            get
            {
                lock (sync)
                {
                    return items.Count == 0;
                }
            }
        }

        /// <summary>
        /// Returns an array copy taken under the lock, so a caller can enumerate it while other
        /// threads change the queue.
        /// </summary>
        public IReadOnlyList<QueueItem<T>> Items
        {
            get
            {
                lock (sync)
                {
                    return items.ToArray();
                }
            }
        }

        /// <summary>
        /// A null sequence does nothing and null entries are skipped. Items are appended after any
        /// already queued, and Changed is not raised.
        /// </summary>
        internal void RestoreItems(IEnumerable<QueueItem<T>> restoredItems)
        {
            if (restoredItems == null)
            {
                return;
            }

            lock (sync)
            {
                foreach (var item in restoredItems)
                {
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }

            _logger.Info($"Queue restored from storage, {Count} item(s)", nameof(RestoreItems));
        }

        public Guid Enqueue(T data, bool isReplaceable = false)
        {
            return Enqueue(new QueueItem<T>(data, isReplaceable));
        }

        /// <summary>
        /// A null item throws. Ids are not checked, so the same item or Id can be queued twice.
        /// </summary>
        public Guid Enqueue(QueueItem<T> item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (sync)
            {
                items.Add(item);
            }

            _logger.Info($"Item {item.Id} added to queue (replaceable: {item.IsReplaceable}), size {Count}", nameof(Enqueue));
            RaiseChanged();
            return item.Id;
        }

        /// <summary>
        /// Only the first item with a matching Id is removed. Changed is raised only when something
        /// was removed; otherwise the method returns false silently.
        /// </summary>
        public bool Remove(Guid id)
        {
            bool removed;
            lock (sync)
            {
                var index = items.FindIndex(x => x.Id == id);
                removed = index >= 0;
                if (removed)
                {
                    items.RemoveAt(index);
                }
            }

            if (!removed)
            {
                return false;
            }

            _logger.Info($"Item {id} removed from queue, size {Count}", nameof(Remove));
            RaiseChanged();
            return true;
        }

        public void Clear()
        {
            lock (sync)
            {
                // An already empty queue returns here without logging or raising Changed.
                if (items.Count == 0)
                {
                    return;
                }

                items.Clear();
            }

            _logger.Info("Queue cleared", nameof(Clear));
            RaiseChanged();
        }

        public QueueItem<T> PeekNext()
        {
            return SelectNext(removeFromQueue: false);
        }

        public QueueItem<T> DequeueNext()
        {
            var item = SelectNext(removeFromQueue: true);
            if (item == null)
            {
                return null;
            }

            _logger.Info($"Item {item.Id} dequeued for processing (replaceable: {item.IsReplaceable}), size {Count}", nameof(DequeueNext));
            RaiseChanged();
            return item;
        }

        /// <summary>
        /// Chooses the first non-replaceable item and discards it together with every replaceable
        /// item in front of it. If every item is replaceable, it chooses the newest one and
        /// discards them all. Returns null on an empty queue.
        /// </summary>
        private QueueItem<T> SelectNext(bool removeFromQueue)
        {
            lock (sync)
            {
                if (items.Count == 0)
                {
                    return null;
                }

                // For example, with [R1, R2, N3, R4] the index is 2, removeCount is 3 and N3 is
                // chosen, leaving [R4]. With [R1, R2] the index is -1, so R2 is chosen and both
                // items are removed.
                int firstNonReplaceableIndex = items.FindIndex(x => !x.IsReplaceable);

                int removeCount = firstNonReplaceableIndex + 1;
                int selectedIndex = firstNonReplaceableIndex;

                if (firstNonReplaceableIndex < 0)
                {
                    selectedIndex = items.Count - 1;
                    removeCount = items.Count;
                }

                QueueItem<T> selected = items[selectedIndex];

                if (!removeFromQueue)
                {
                    return selected;
                }

                items.RemoveRange(0, removeCount);
                return selected;
            }
        }

        /// <summary>
        /// A handler's exception is logged and swallowed, so the change that was already applied is
        /// still reported to the caller as a success. Handlers run on the calling thread, outside
        /// the lock.
        /// </summary>
        private void RaiseChanged()
        {
            try
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in queue changed handler", ex, nameof(RaiseChanged));
            }
        }
    }
}
