using System.Collections.Generic;
using Unity.Collections;

namespace DroneDepot.Utility.Native
{
    /// <summary>
    /// Items popped smallest priority first. It grows past the capacity it starts with.
    /// </summary>
    public struct NativePriorityQueue<T>
    {
        PriorityQueue<T, float> queue;

        public NativePriorityQueue(int capacity, Allocator allocator)
        {
            queue = new PriorityQueue<T, float>(capacity);
        }

        public int Length => queue.Count;

        public void Push(T item, float priority) => queue.Enqueue(item, priority);

        public T Pop() => queue.Dequeue();

        public float TopPriority()
        {
            queue.TryPeek(out _, out var priority);
            return priority;
        }

        public void Dispose() => queue = null;
    }
}
