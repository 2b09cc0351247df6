using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Queue
{
    /// <summary>
    /// Хранилище набора очередей <see cref="ProcessingQueueManager{TKey, T}"/>
    /// </summary>
    public interface IQueueSetStorage<TKey, T>
    {
        /// <summary>
        /// Сохранённые очереди по ключам; null, если ничего не сохранено
        /// </summary>
        IEnumerable<KeyValuePair<TKey, IReadOnlyList<QueueItem<T>>>> Load();

        void Save(Dictionary<TKey, IReadOnlyList<QueueItem<T>>> queues);
    }
}
