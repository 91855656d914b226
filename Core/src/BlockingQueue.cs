/*
 * Extends Queue<T> with methods that share one private lock and let consumers wait for items.
 * Producers call BlockingEnqueue, which pulses one waiting consumer per item. BlockingDequeue
 * waits until an item exists, while BlockingDequeueAll and NonBlockingDequeueAll empty the whole
 * queue at once. Only the methods declared here take the lock; the inherited Queue<T> members do
 * not. EnterLock and ExitLock expose that same lock so a caller can group several operations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Core
{
    public class BlockingQueue<T> : Queue<T>
    {
        private readonly object _lock = new object();
        private readonly ILogging _logger;

        public BlockingQueue(ILogging logger)
        {
            _logger = logger;
        }

        public BlockingQueue(IEnumerable<T> elements, ILogging logger) : base(elements)
        {
            _logger = logger;
        }

        public BlockingQueue(int capacity, ILogging logger) : base(capacity)
        {
            _logger = logger;
        }

        public int BlockingCount
        {
            get
            {
                lock (_lock)
                {
                    return this.Count;
                }
            }
        }

        public void BlockingEnqueue(T item)
        {
            lock (_lock)
            {
                base.Enqueue(item);

                // There might be waiting consumers (who are
                // blocked waiting for an item to process), so wake
                // one up for each item.
                try
                {
                    Monitor.Pulse(_lock);
                }
                catch (Exception e)
                {
                    if (_logger != null)
                    {
                        _logger.LogError("BlockingQueue: Exception during Monitor.Pulse: {0}", e);
                    }
                    return;
                }
            }
        }


        /// <summary>
        /// The while loop checks Count again after each wake, because another consumer may have
        /// taken the item first. An exception from Wait is logged, followed by a 10 ms sleep and
        /// another check.
        /// </summary>
        public T BlockingDequeue()
        {
            lock (_lock)
            {
                while (0 == this.Count)
                {
                    try
                    {
                        Monitor.Wait(_lock);
                    }
                    catch (Exception e)
                    {
                        if (_logger != null)
                        {
                            _logger.LogError("BlockingQueue: Exception during Monitor.Wait: {0}", e);
                        }
                        Thread.Sleep(10);
                        continue;
                    }
                }
                return base.Dequeue();
            }
        }

        public T[] NonBlockingDequeueAll()
        {
            lock (_lock)
            {
                T[] arr = this.ToArray();
                this.Clear();

                return arr;
            }
        }

        /// <summary>
        /// Wait is called even when items are already queued, so this returns after the next
        /// enqueue pulse or after one second, whichever comes first. It returns every queued item,
        /// and the result can be empty.
        /// </summary>
        public T[] BlockingDequeueAll()
        {
            lock (_lock)
            {
                // wait up to a second for at least 1 item to show up
                try
                {
                    Monitor.Wait(_lock, 1000, true);
                }
                catch (Exception e)
                {
                    if (_logger != null)
                    {
                        _logger.LogError("BlockingQueue: Exception from Monitor.Wait: {0}", e);
                    }
                    Thread.Sleep(10);
                }
                T[] arr = this.ToArray();
                this.Clear();

                return arr;
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so the thread holding this lock can still call the other
        /// methods. Each EnterLock must be matched by an ExitLock on the same thread; exceptions
        /// from either are logged and not rethrown.
        /// </summary>
        public void EnterLock()
        {
            try
            {
                Monitor.Enter(_lock);
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.LogError("BlockingQueue: Exception from Monitor.Enter: {0}", e);
                }
            }
        }

        public void ExitLock()
        {
            try
            {
                Monitor.Exit(_lock);

            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.LogError("BlockingQueue: Exception from Monitor.Exit: {0}", e);
                }
                
            }
        }
    }
}
