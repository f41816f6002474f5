using System.Collections.Generic;
using System.Threading;

namespace Valmebex.CommonStuff
{
    /// <summary>
    /// A queue of messages handed from one thread to another.
    /// A null in the queue is the quit message that Quit sends.
    /// </summary>
    public class ThreadMessageQueue<T> where T : class
    {
        /// <summary>
        /// A null item is the quit message, so Put(null) and Quit do the same thing.
        /// </summary>
        private readonly Queue<T> m_Queue = new Queue<T>();
        private object m_Lock = new object();

        /// <summary>
        /// Adds an item and wakes a waiting reader.
        /// </summary>
        public void Put(T a_Item)
        {
            lock (m_Lock)
            {
                m_Queue.Enqueue(a_Item);
                // PulseAll wakes every waiting reader. Each one rechecks Count in Take, and those
                // that find the queue empty go back to waiting.
                Monitor.PulseAll(m_Lock);
            }
        }

        /// <summary>
        /// Takes the first item; with a_blnWait it waits until there is one.
        /// </summary>
        public T Get(bool a_blnWait)
        {
            return Take(a_blnWait, true);
        }

        /// <summary>
        /// Gives the first item and leaves it; with a_blnWait it waits until there is one.
        /// </summary>
        public T Peek(bool a_blnWait)
        {
            return Take(a_blnWait, false);
        }

        /// <summary>
        /// Removes the queued items.
        /// </summary>
        public void Clear()
        {
            lock (m_Lock)
                m_Queue.Clear();
        }

        /// <summary>
        /// Sends the quit message: the reader gets null once, after the items already queued.
        /// </summary>
        public void Quit()
        {
            Put(null);
        }

        private T Take(bool a_blnWait, bool a_blnRemove)
        {
            lock (m_Lock)
            {
                // This is a loop rather than an if because another reader may take the item
                // between the pulse and this thread getting the lock back.
                while (m_Queue.Count == 0)
                {
                    if (!a_blnWait)
                        return null;
                    Monitor.Wait(m_Lock);
                }

                T item = m_Queue.Peek();
                // Peek also removes a null, so the quit message is delivered exactly once,
                // whichever of Get or Peek reads it.
                if (a_blnRemove || item == null)
                    m_Queue.Dequeue();
                return item;
            }
        }
    }
}
