using Resto.Front.Api.ZenbeNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Resto.Front.Api.ZenbeNo.Queue
{
    /// <summary>
    /// Менеджер нескольких независимых <see cref="ProcessingQueue{T}"/>,
    /// сгруппированных по произвольному ключу <typeparamref name="TKey"/>.
    /// Новые очереди создаются при первом
    /// <see cref="Enqueue(TKey, T, bool)"/> по указанному ключу.
    /// При измении содержимого очередей, хранилище
    /// <see cref="IQueueSetStorage{TKey, T}"/> обновляется асинхронно с задержкой.
    /// </summary>
    public class ProcessingQueueManager<TKey, T> : IDisposable
    {
        /// <summary>
        /// Static fields of a generic class exist per closed type, so each TKey/T pair gets its own
        /// logger named after its type arguments.
        /// </summary>
        private static readonly PluginLogger _logger =
            new PluginLogger($"ProcessingQueueManager<{typeof(TKey).Name}, {typeof(T).Name}>");

        /// <summary>
        /// Интервал задержки отложенного сохранения очередей в хранилище
        /// </summary>
        public int SaveIntervalMs { get; }

        /// <summary>
        /// Есть ли подключенное хранилище
        /// </summary>
        public bool HasStorage => storage != null;
       
        private readonly object sync = new object();
        private readonly object storageSync = new object();
        private readonly IQueueSetStorage<TKey, T> storage;

        private readonly Dictionary<TKey, ProcessingQueue<T>> queues =
            new Dictionary<TKey, ProcessingQueue<T>>();
        private readonly List<TKey> keyOrder = new List<TKey>();

        /// <summary>
        /// Индекс очереди, от которой начинается очередной перебор.
        /// Используется в round-robin алгоритме, чтобы при верхнем элементе
        /// более низкие очереди тоже имели доступ к обработке.
        /// </summary>
        private int roundRobinIndex;

        /// <summary>
        /// Есть ли изменения очередей, которые ещё не записаны в хранилище
        /// </summary>
        private bool dirty;

        /// <summary>
        /// Таймер отложенного сохранения
        /// </summary>
        private Timer saveTimer;

        /// <summary>
        /// Признак, что таймер отложенного сохранения уже запущен
        /// </summary>
        private int saveScheduled;

        private bool disposed;

        /// <summary>
        /// Saved queues are restored before the constructor returns. A saveIntervalMs of 0 writes
        /// storage on every change instead of deferring the write.
        /// </summary>
        public ProcessingQueueManager(
            IQueueSetStorage<TKey, T> storage = null,
            int saveIntervalMs = 0)
        {
            if (saveIntervalMs < 0)
                throw new ArgumentOutOfRangeException(nameof(saveIntervalMs), "Save interval can not be negative");

            this.storage = storage;
            SaveIntervalMs = saveIntervalMs;

            // Load errors are logged inside RestoreQueues and never thrown, so construction still
            // succeeds with an empty or partial set.
            RestoreQueues();
            _logger.Info($"Queue manager created, save interval {SaveIntervalMs} ms., " +
                         $"storage {(this.storage == null ? "is not set" : "is set")}, " +
                         $"restored {QueueCount} queue(s)");
        }

        /// <summary>
        /// Текущее число независимых очередей
        /// </summary>
        public int QueueCount
        {
            get
            {
                lock (sync)
                    return keyOrder.Count;
            }
        }

        /// <summary>
        /// Ключи всех текущих очередей по порядку создания
        /// </summary>
        public IReadOnlyList<TKey> Keys
        {
            get
            {
                lock (sync)
                    return keyOrder.ToArray();
            }
        }

        /// <summary>
        /// Общее количество элементов данных во всех очередях
        /// </summary>
        public int Count
        {
            get
            {
                lock (sync)
                {
                    var count = 0;
                    foreach (var queue in queues.Values)
                        count += queue.Count;
                    return count;
                }
            }
        }

        /// <summary>
        /// Пустые ли все очереди
        /// </summary>
        public bool IsEmpty => Count == 0;

        /// <summary>
        /// Проверяет, создана ли очередь с заданным ключом
        /// </summary>
        public bool HasQueue(TKey key)
        {
            lock (sync)
                return queues.ContainsKey(key);
        }

        /// <summary>
        /// Возвращает существующую очередь с заданным ключом
        /// либо null, если она ещё не создана
        /// </summary>
        private bool TryGetQueue(TKey key, out ProcessingQueue<T> queue)
        {
            lock (sync)
                return queues.TryGetValue(key, out queue);
        }

        /// <summary>
        /// Возвращает очередь с заданным ключом либо создаёт её
        /// </summary>
        private ProcessingQueue<T> GetOrCreateQueue(TKey key)
        {
            // Lookup and creation share one lock, so two callers with the same new key get the
            // same queue instance.
            lock (sync)
            {
                // Only creation is refused after Dispose; reads of existing queues are not
                // checked.
                if (disposed)
                    throw new ObjectDisposedException("ProcessingQueueManager<TKey, T>");

                ProcessingQueue<T> queue;
                if (queues.TryGetValue(key, out queue))
                    return queue;

                // keyOrder keeps creation order, which the round-robin scan and the saved snapshot
                // both follow.
                queue = CreateQueue(key);
                queues.Add(key, queue);
                keyOrder.Add(key);

                _logger.Info($"Queue '{key}' created, {keyOrder.Count} queue(s) total");
                return queue;
            }
        }

        /// <summary>
        /// Добавляет элемент в очередь с заданным ключом,
        /// при необходимости создавая её
        /// </summary>
        public Guid Enqueue(TKey key, T data, bool isReplaceable = false)
        {
            // The lookup and the add share the lock that a detach takes, so the item never goes
            // into a queue that was emptied and detached in between.
            lock (sync)
                return GetOrCreateQueue(key).Enqueue(data, isReplaceable);
        }

        /// <summary>
        /// Количество элементов данных в очереди с заданным ключом.
        /// Если очереди нет, возвращает 0.
        /// </summary>
        public int GetCount(TKey key)
        {
            ProcessingQueue<T> queue;
            return TryGetQueue(key, out queue) ? queue.Count : 0;
        }

        /// <summary>
        /// Возвращает снимок элементов очереди с заданным ключом
        /// в их порядке (0-й — следующий для обработки).
        /// Если очереди нет, возвращает пустой список.
        /// </summary>
        public IReadOnlyList<QueueItem<T>> GetItems(TKey key)
        {
            ProcessingQueue<T> queue;
            return TryGetQueue(key, out queue) ? queue.Items : new QueueItem<T>[0];
        }

        /// <summary>
        /// Возвращает следующий элемент очереди с заданным ключом,
        /// не удаляя его. Если очереди нет либо она пуста, возвращает null.
        /// </summary>
        public QueueItem<T> PeekNext(TKey key)
        {
            ProcessingQueue<T> queue;
            return TryGetQueue(key, out queue) ? queue.PeekNext() : null;
        }

        /// <summary>
        /// Возвращает и удаляет следующий элемент очереди с заданным ключом
        /// </summary>
        public QueueItem<T> DequeueNext(TKey key)
        {
            ProcessingQueue<T> queue;
            return TryGetQueue(key, out queue) ? queue.DequeueNext() : null;
        }

        /// <summary>
        /// Возвращает следующий элемент данных по всем очередям данного экземпляра
        /// <see cref="ProcessingQueueManager{TKey, T}"/>
        /// в соответствии с его приоритетом.
        /// Обработка очередей выполняется по заданному алгоритму, чтоб более низкие очереди тоже имели доступ к обработке
        /// </summary>
        /// <remarks>https://en.wikipedia.org/wiki/Round-robin_scheduling</remarks>
        /// <returns>Следующий для обработки элемент данных или null, 
        /// если элементов в очередях не осталось</returns>
        public QueueItem<T> PeekNext()
        {
            return SelectNext(false);
        }

        /// <summary>
        /// Возвращает и удаляет из очереди первый элемент данных по всем очередям
        /// данного экземпляра <see cref="ProcessingQueueManager{TKey, T}"/>
        /// в соответствии с его приоритетом.
        /// Обработка очередей выполняется по заданному алгоритму, чтоб более низкие очереди тоже имели доступ к обработке
        /// </summary>
        /// <returns>Следующий для обработки элемент данных или null,
        /// если элементов в очередях не осталось</returns>
        public QueueItem<T> DequeueNext()
        {
            return SelectNext(true);
        }

        /// <summary>
        /// Возвращает следующий элемент по очередям по алгоритму round-robin,
        /// при этом сам элемент либо фактически извлекается, либо только просматривается без извлечения
        /// </summary>
        private QueueItem<T> SelectNext(bool removeFromQueue)
        {
            lock (sync)
            {
                // The loop works on a copy and re-checks each key, because serving a queue can
                // detach it and shift keyOrder during the loop.
                var keys = keyOrder.ToArray();
                if (keys.Length == 0)
                    return null;

                // The modulo keeps a stale index in range after queues were removed. Example: with
                // A, B, C and index 1 the scan goes B, C, A, and a dequeue from C sets the index
                // to (2 + 1) % 3 = 0.
                var startIndex = roundRobinIndex % keys.Length;
                for (var i = 0; i < keys.Length; i++)
                {
                    var key = keys[(startIndex + i) % keys.Length];

                    ProcessingQueue<T> queue;
                    if (!queues.TryGetValue(key, out queue))
                        continue;

                    var item = removeFromQueue ? queue.DequeueNext() : queue.PeekNext();
                    if (item == null)
                        continue;

                    // Only a real dequeue moves the start point, so PeekNext keeps returning the
                    // same item until it is removed.
                    if (removeFromQueue)
                        AdvanceRoundRobin(key);

                    return item;
                }

                // All queues are empty here; the index is only clamped so it stays valid for the
                // next call.
                NormalizeRoundRobinIndex();
                return null;
            }
        }

        /// <summary>
        /// Перемещает обработчик после очереди, из которой был выбран элемент,
        /// чтобы следующий поиск начинался со следующей очереди
        /// </summary>
        private void AdvanceRoundRobin(TKey key)
        {
            // The served queue may already be gone from keyOrder. IndexOf then gives -1 and the
            // index is only clamped.
            var completedIndex = keyOrder.IndexOf(key);
            if (completedIndex < 0)
            {
                NormalizeRoundRobinIndex();
                return;
            }
            
            roundRobinIndex = (completedIndex + 1) % keyOrder.Count;
        }

        /// <summary>
        /// Удаляет элемент данных по идентификатору
        /// из очереди с заданным ключом
        /// </summary>
        public bool Remove(TKey key, Guid itemId)
        {
            ProcessingQueue<T> queue;
            return TryGetQueue(key, out queue) && queue.Remove(itemId);
        }

        /// <summary>
        /// Удаляет очередь целиком. Элементы удалённой очереди
        /// больше не отдаются через <see cref="DequeueNext()"/>.
        /// </summary>
        public bool RemoveQueue(TKey key)
        {
            ProcessingQueue<T> queue;
            lock (sync)
            {
                if (!queues.TryGetValue(key, out queue))
                    return false;
            }

            // The lookup and the detach take the lock separately. DetachQueue checks again that
            // this same instance is still registered, so a queue replaced in between is left
            // alone.
            if (!DetachQueue(key, queue))
                return false;
            
            _logger.Info($"Queue '{key}' removed, {QueueCount} queue(s) left");
            return true;
        }

        /// <summary>
        /// Очищает все очереди, сохраняя их ключи и порядок
        /// </summary>
        public void Clear()
        {
            // Queues are cleared from a copy outside the lock, so changes raised while clearing
            // can detach queues without breaking the loop.
            var snapshot = GetQueuesSnapshot();
            foreach (var pair in snapshot)
                pair.Value.Clear();

            _logger.Info("All queues cleared");
        }

        /// <summary>
        /// Немедленно записывает текущее состояние очередей в хранилище
        /// </summary>
        public void Save()
        {
            if (!HasStorage)
                return;

            // A pending deferred write is cancelled first, because this call writes the current
            // state itself.
            lock (sync)
                ResetDeferredSave();

            SaveQueuesToStorage();
        }

        public void Dispose()
        {
            Timer timerToDispose;
            bool shouldSave;

            // The timer and the dirty flag are taken under the lock, so a concurrent SaveDelay
            // sees disposed and no longer arms the timer.
            lock (sync)
            {
                if (disposed)
                    return;

                disposed = true;
                timerToDispose = saveTimer;
                saveTimer = null;
                Interlocked.Exchange(ref saveScheduled, 0);
                shouldSave = dirty;
                dirty = false;
            }

            // The timer is disposed outside the lock. A tick that is already running finds dirty
            // cleared and skips its write.
            timerToDispose?.Dispose();

            // Pending changes are written once, synchronously, so a deferred save is not lost on
            // shutdown.
            if (shouldSave)
                SaveQueuesToStorage();

            _logger.Info("Queue manager disposed");
        }

        private ProcessingQueue<T> CreateQueue(TKey key)
        {
            var queue = new ProcessingQueue<T>();
            // The handler captures the key and passes the sender on. OnQueueChanged ignores events
            // from an instance no longer registered under that key.
            queue.Changed += (changedQueue, args) => OnQueueChanged(key, changedQueue);
            return queue;
        }

        /// <summary>
        /// Passing save = false lets RestoreQueues drop several empty queues and write storage once
        /// afterwards.
        /// </summary>
        private bool DetachQueue(TKey key, ProcessingQueue<T> queue, bool save = true)
        {
            lock (sync)
            {
                ProcessingQueue<T> currentQueue;
                // This is rechecked under the lock and returns false if the queue was already
                // removed or replaced.
                if (!IsCurrentQueue(key, queue, out currentQueue))
                    return false;

                queues.Remove(key);
                keyOrder.Remove(key);
                // Removing a key shifts later positions, so the round-robin index is clamped to
                // the new count.
                NormalizeRoundRobinIndex();
            }

            if (!save || !HasStorage)
                return true;

            // An interval of 0 writes immediately; otherwise the write joins the pending deferred
            // save.
            if (SaveIntervalMs == 0)
                SaveQueuesToStorage();
            else
                SaveDelay();

            return true;
        }

        /// <summary>
        /// Снимок очередей в порядке их создания
        /// </summary>
        private KeyValuePair<TKey, ProcessingQueue<T>>[] GetQueuesSnapshot()
        {
            lock (sync)
            {
                var snapshot = new KeyValuePair<TKey, ProcessingQueue<T>>[keyOrder.Count];
                for (var i = 0; i < keyOrder.Count; i++)
                {
                    var key = keyOrder[i];
                    snapshot[i] = new KeyValuePair<TKey, ProcessingQueue<T>>(key, queues[key]);
                }
                return snapshot;
            }
        }

        private void NormalizeRoundRobinIndex()
        {
            roundRobinIndex = keyOrder.Count == 0 ? 0 : roundRobinIndex % keyOrder.Count;
        }

        private void RestoreQueues()
        {
            if (!HasStorage)
                return;

            try
            {
                var storedQueues = storage.Load();
                // A null result means nothing is stored.
                if (storedQueues == null)
                    return;

                var removedEmptyQueues = 0;
                foreach (var pair in storedQueues)
                {
                    var key = pair.Key;
                    // Dictionary rejects null keys, so such records are skipped.
                    if (key == null)
                        continue;

                    var queue = GetOrCreateQueue(key);
                    queue.RestoreItems(pair.Value);
                    // Restored queues with no items are removed without saving each time; one save
                    // after the loop rewrites storage without them.
                    if (queue.IsEmpty && DetachQueue(key, queue, false))
                        removedEmptyQueues++;
                }

                if (removedEmptyQueues == 0)
                    return;

                SaveQueuesToStorage();
                _logger.Info($"Empty record(s) removed from storage, {removedEmptyQueues} queue(s)");
            }
            catch (Exception exc)
            {
                _logger.Error("Error on loading queues from storage", exc);
            }
        }

        /// <summary>
        /// The caller must hold sync. Keys without a registered queue are skipped.
        /// </summary>
        private Dictionary<TKey, IReadOnlyList<QueueItem<T>>> GetItemsSnapshot()
        {
            var snapshot = new Dictionary<TKey, IReadOnlyList<QueueItem<T>>>(keyOrder.Count);
            foreach (var key in keyOrder)
            {
                ProcessingQueue<T> queue;
                if (queues.TryGetValue(key, out queue))
                    snapshot.Add(key, queue.Items);
            }
            return snapshot;
        }

        private void SaveQueuesToStorage()
        {
            if (!HasStorage)
                return;

            Dictionary<TKey, IReadOnlyList<QueueItem<T>>> snapshot;
            var itemCount = 0;

            // The write stays under sync with its snapshot, so concurrent saves write in the order
            // of their snapshots and an older one never overwrites a newer one.
            lock (sync)
            {
                snapshot = GetItemsSnapshot();
                foreach (var pair in snapshot)
                    itemCount += pair.Value.Count;

                lock (storageSync)
                {
                    try
                    {
                        storage.Save(snapshot);
                        _logger.Info($"Queues saved to storage, {snapshot.Count} queue(s), " +
                                     $"{itemCount} item(s) total");
                    }
                    catch (Exception exc)
                    {
                        _logger.Error("Error on saving queues to storage", exc);
                    }
                }
            }
        }

        /// <summary>
        /// This runs for changes of registered queues. A queue that became empty is removed from
        /// the manager, so empty keys do not stay listed or get saved.
        /// </summary>
        private void OnQueueChanged(TKey key, object sender)
        {
            ProcessingQueue<T> queueToDetach = null;

            lock (sync)
            {
                ProcessingQueue<T> queue;
                // Events from a queue that was detached or replaced under the same key are
                // ignored.
                if (!IsCurrentQueue(key, sender, out queue))
                    return;

                if (queue.IsEmpty)
                {
                    queueToDetach = queue;
                }
                else if (HasStorage)
                {
                    if (SaveIntervalMs == 0)
                        SaveQueuesToStorage();
                    else
                        SaveDelay();
                }

                // The detach happens inside the lock block, so no Enqueue can add to the queue
                // between the empty check and the detach; DetachQueue re-checks the instance.
                if (queueToDetach != null && DetachQueue(key, queueToDetach))
                    _logger.Info($"Empty queue '{key}' removed, {QueueCount} queue(s) left");
            }
        }

        private bool IsCurrentQueue(TKey key, object sender, out ProcessingQueue<T> queue)
        {
            return queues.TryGetValue(key, out queue) && ReferenceEquals(queue, sender);
        }

        /// <summary>
        /// Отменяет отложенное сохранение.
        /// </summary>
        private void ResetDeferredSave()
        {
            // The caller holds sync. Clearing the flag and dirty lets the next change arm a fresh
            // timer, and Change(Infinite) stops a tick that has not fired yet.
            Interlocked.Exchange(ref saveScheduled, 0);            
            dirty = false;
            saveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Запускает таймер отложенного сохранения, если он ещё не запущен.
        /// </summary>
        private void SaveDelay()
        {
            // dirty is set first, so a change made while a timer is already armed is still picked
            // up by that tick.
            lock (sync)
            {
                if (disposed)
                    return;

                dirty = true;
            }

            // Only the caller that flips saveScheduled from 0 to 1 arms the timer; the others rely
            // on the pending tick.
            if (Interlocked.CompareExchange(ref saveScheduled, 1, 0) != 0)
                return;

            lock (sync)
            {
                // Save or Dispose may have run between the two locks. In that case the flag is
                // released and nothing is armed.
                if (disposed || !dirty)
                {
                    Interlocked.Exchange(ref saveScheduled, 0);
                    return;
                }

                // The timer is created once, then stopped and reused.
                if (saveTimer == null)
                    saveTimer = new Timer(OnSaveTimer, null, Timeout.Infinite, Timeout.Infinite);

                // Each call arms one tick with no period. Later changes within the interval do not
                // push it back, so the write comes SaveIntervalMs after the change that armed it.
                saveTimer.Change(SaveIntervalMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// This runs on a thread-pool thread.
        /// </summary>
        private void OnSaveTimer(object state)
        {
            try
            {
                lock (sync)
                {
                    // The flag is released before writing, so changes made during the write arm a
                    // new timer.
                    Interlocked.Exchange(ref saveScheduled, 0);                    
                    // An explicit Save may already have written the changes and cleared dirty.
                    if (!dirty)
                        return;

                    dirty = false;
                }

                SaveQueuesToStorage();
                _logger.Info("Deferred save of queues completed");
            }
            catch (Exception exc)
            {
                // Errors are only logged, because an exception escaping a timer callback would end
                // the process.
                _logger.Error("Error on deferred save of queues", exc);
            }
        }
    }
}
