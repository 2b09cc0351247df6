/*
 * Wraps one queued value with a Guid identity and a replaceable flag; the data-only constructor
 * delegates here with a fresh Guid.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Queue
{
    /// <summary>
    /// Элемент данных очереди
    /// </summary>
    public class QueueItem<T>
    {
        public Guid Id { get; private set; }

        public T Data { get; set; }

        public bool IsReplaceable { get; set; }

        public QueueItem(T data, bool isReplaceable = false)
            : this(Guid.NewGuid(), data, isReplaceable)
        {
        }

        public QueueItem(Guid id, T data, bool isReplaceable = false)
        {
            // An empty Guid is replaced, so Id is never Guid.Empty.
            Id = id == Guid.Empty ? Guid.NewGuid() : id;
            Data = data;
            IsReplaceable = isReplaceable;
        }
    }
}
