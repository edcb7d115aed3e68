/*
 * Blocking queue shared between threads: Enqueue adds an item under a lock and pulses one waiter,
 * and Dequeue waits on the same lock until an item exists. Passing isClearFirst drops pending
 * items first.
 */
using System.Collections.Generic;
using System.Threading;

namespace BrarozaCommon
{
    /// <summary>
    /// 线程间同步队列：Dequeue 在队列为空时等待
    /// </summary>
    public class SynQueue<T>
    {
        readonly Queue<T> queue = new Queue<T>();

        /// <param name="isClearFirst">为 true 时先丢弃还在等待的元素</param>
        public void Enqueue(T item, bool isClearFirst)
        {
            lock (queue)
            {
                if (isClearFirst)
                {
                    queue.Clear();
                }
                queue.Enqueue(item);
                Monitor.Pulse(queue);
            }
        }

        public T Dequeue()
        {
            lock (queue)
            {
                // The count is rechecked in a loop because another consumer may take the item
                // before a woken thread gets the lock back.
                while (queue.Count == 0)
                {
                    Monitor.Wait(queue);
                }
                return queue.Dequeue();
            }
        }

        public int Count()
        {
            lock (queue)
            {
                return queue.Count;
            }
        }
    }
}
