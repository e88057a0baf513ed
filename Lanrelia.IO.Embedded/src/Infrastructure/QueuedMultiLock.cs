using System.Collections.Generic;
using System.Threading;

namespace Lanrelia.Infrastructure
{
    /// <summary>
    /// One lock per key, handing it to waiting callers in the order they came. A null key is a
    /// key like another.
    /// </summary>
    public class QueuedMultiLock
    {
        private static readonly object nullKey = new object();

        private readonly Dictionary<object, Queue> queues = new Dictionary<object, Queue>();

        /// <summary>
        /// Keys the calling thread holds, so Exit frees the key that was entered even when the
        /// caller's key has changed meanwhile (a connection gets its id once its port opens).
        /// </summary>
        private readonly ThreadLocal<Stack<object>> held = new ThreadLocal<Stack<object>>(() => new Stack<object>());

        private class Queue
        {
            public long Next;
            public long Serving;
        }

        public void Enter(object key)
        {
            key = key ?? nullKey;

            lock (queues)
            {
                if (!queues.TryGetValue(key, out var queue))
                {
                    queues[key] = queue = new Queue();
                }

                var ticket = queue.Next++;

                while (queue.Serving != ticket)
                {
                    Monitor.Wait(queues);
                }
            }

            held.Value.Push(key);
        }

        public void Exit(object key)
        {
            var stack = held.Value;

            if (stack.Count == 0)
            {
                return;
            }

            key = stack.Pop();

            lock (queues)
            {
                var queue = queues[key];
                queue.Serving++;

                if (queue.Serving == queue.Next)
                {
                    queues.Remove(key);
                }

                Monitor.PulseAll(queues);
            }
        }
    }
}
