using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SimpleUdpMediaClient.Collections
{
    /// <summary>
    /// Simple queue with blocking methods to stall thread when enqueue or dequeue cannot be performed.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BlockingQueue<T>
    {
        private Queue<T> elementQueue;
        private AutoResetEvent hasDataEvent, hasSpaceEvent;

        /// <summary>
        /// EnqueueLock lets only one producer in at a time and DequeueLock does the same for
        /// consumers, while operationLock guards elementQueue. Every method that takes two locks
        /// takes the outer one first, so no two threads can take them in opposite order.
        /// </summary>
        private object operationLock, EnqueueLock, DequeueLock;

        public BlockingQueue()
            : this(30)
        {
        }

        private int capacity = 30;
        /// <summary>
        /// Capacity is not validated here; Queue&lt;T&gt; throws ArgumentOutOfRangeException for a
        /// negative value.
        /// </summary>
        public BlockingQueue(int capacity)
        {
            this.capacity = capacity;
            elementQueue = new Queue<T>(capacity);
            operationLock = new object();
            EnqueueLock = new object();
            DequeueLock = new object();
            hasDataEvent = new AutoResetEvent(false);
            hasSpaceEvent = new AutoResetEvent(false);
        }

        public void Enqueue(T element)
        {
            bool lockReleased = false;
            // A producer waiting for space keeps EnqueueLock, so further Enqueue calls block here
            // and Offer calls return false until it finishes.
            Monitor.Enter(EnqueueLock);
            Monitor.Enter(operationLock);
            try
            {
                /*
                 * If the queue has no space left, the thread releases operationLock
                 * and gets blocked by hasSpaceEvent.
                 * once hasSpaceEvent is set, the thread locks operationLock again
                 * and continues till the Set hasDataEvent statement, finally releasing all locks and exiting the function.
                 */
                if (elementQueue.Count < capacity)
                {
                    elementQueue.Enqueue(element);
                    hasDataEvent.Set();
                }
                else
                {
                    // Resetting while still holding operationLock discards any Set left over from
                    // earlier removals, so the wait below ends only on a Set made after this
                    // point.
                    hasSpaceEvent.Reset();
                    // Marks operationLock as not held, so the finally block does not call
                    // Monitor.Exit on a lock this thread no longer owns, which would throw
                    // SynchronizationLockException.
                    lockReleased = true;
                    Monitor.Exit(operationLock);
                    // Waits with no timeout. AutoResetEvent wakes one waiter per Set and resets
                    // itself.
                    hasSpaceEvent.WaitOne();
                    Monitor.Enter(operationLock);
                    lockReleased = false;

                    elementQueue.Enqueue(element);
                    hasDataEvent.Set();
                }
            }
            finally
            {
                if (!lockReleased)
                    Monitor.Exit(operationLock);
                Monitor.Exit(EnqueueLock);
            }
        }

        public bool Offer(T element)
        {
            bool successfulOperation = false;
            // Offer never waits. It returns false when another producer holds EnqueueLock, when
            // operationLock is busy, or when the queue is full, so false does not always mean
            // full.
            bool enqueueLocked = Monitor.TryEnter(EnqueueLock) ;
            if (enqueueLocked)
            {
                try
                {
                    bool dataLocked = Monitor.TryEnter(operationLock);
                    if (dataLocked)
                    {
                        try
                        {
                            /* 
                             * The only difference between this method and Enqueue method is this part: 
                             * The thread will not be blocked and try to enqueue the element only if the queue has space.
                             * If the queue is full, this method returns false.
                             */
                            if (elementQueue.Count < capacity)
                            {
                                elementQueue.Enqueue(element);
                                hasDataEvent.Set();
                                successfulOperation = true;
                            }

                        }
                        finally
                        {
                            Monitor.Exit(operationLock);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(EnqueueLock);
                }
            }
            return successfulOperation;
        }

        public T Dequeue()
        {
            bool lockReleased = false;
            Monitor.Enter(DequeueLock);
            Monitor.Enter(operationLock);
            T dequeuedElement;
            try
            {
                /* 
                 * If the thread cannot dequeue because the queue is empty, 
                 * the thread awaken other threads by hasSpaceEvent and gets blocked by hasDataEvent.
                 * once hasDataEvent is set, the thread locks operationLock and continues till the Set hasSpaceEvent statement, 
                 * retrieve the dequeued element and finally exits the function. 
                 */
                if (elementQueue.Count > 0)
                {
                    dequeuedElement = elementQueue.Dequeue();
                    hasSpaceEvent.Set();
                }
                else
                {
                    hasSpaceEvent.Set();
                    // Done under operationLock with Count at 0, so Sets from enqueues whose
                    // elements were already taken are discarded before waiting.
                    hasDataEvent.Reset();
                    lockReleased = true;
                    Monitor.Exit(operationLock);
                    // Waits with no timeout while holding DequeueLock. Meanwhile other Dequeue
                    // calls block and Peek returns false.
                    hasDataEvent.WaitOne();
                    Monitor.Enter(operationLock);
                    lockReleased = false;
                    dequeuedElement = elementQueue.Dequeue();
                    hasSpaceEvent.Set();
                }
            }
            finally
            {
                if (!lockReleased)
                    Monitor.Exit(operationLock);
                Monitor.Exit(DequeueLock);
            }
            return dequeuedElement;
        }

        /// <summary>
        /// This removes the head element. It is the non-blocking form of Dequeue and also returns
        /// false when either lock is busy, not only when the queue is empty.
        /// </summary>
        public bool Peek(out T element)
        {
            bool successfulOperation = false;
            element = default(T);
            bool dequeueLocked = Monitor.TryEnter(DequeueLock);
            if (dequeueLocked)
            {
                try
                {
                    bool dataLocked = Monitor.TryEnter(operationLock);
                    if (dataLocked)
                    {
                        try
                        {

                            /* 
                             * The only difference between this method and Dequeue method is this part: 
                             * The thread will not be blocked and try to dequeue the element only if the queue is not empty.
                             * If there is no data to dequeue, the element is assigned default(T)
                             * and the method returns false
                             */
                            if (elementQueue.Count > 0)
                            {
                                element = elementQueue.Dequeue();
                                hasSpaceEvent.Set();
                                successfulOperation = true;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(operationLock);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(DequeueLock);
                }
            }
            return successfulOperation;
        }

        /// <summary>
        /// Returns the number of elements in the queue.
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            // Takes only operationLock, so it can run while a producer or consumer is waiting. The
            // value may already be stale when returned.
            Monitor.Enter(operationLock);
            try
            {
                return elementQueue.Count;
            }
            finally
            {
                Monitor.Exit(operationLock);
            }
        }
    }
}
