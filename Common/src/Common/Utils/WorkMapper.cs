using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Common.Utils
{
    /// <summary>
    /// Work mapper for mapping(apply the worker) the given items to each worker
    /// </summary>
    /// <typeparam name="T">T is generics meaning that this work mapper class can be used to any datatype for mapping use</typeparam>
    public class WorkMapper<T>
    {
        /// <summary>
        /// WorkMapper constructor, default buffer size is 1000
        /// </summary>
        public WorkMapper()
        {
            BufferSize = 1000;
        }

        /// <summary>
        /// the property of buffer size, each time we read the items in the batch of BufferSize
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// using the enumrator we fill the buffer until done by reading the items once read BufferSize items
        /// </summary>
        /// <param name="items">the all items as an enumrator</param>
        List<T> FillBuffer(IEnumerator<T> items)
        {
            List<T> buffer = new List<T>();
            for (int i = 0; i < BufferSize; i++)
            {
                // MoveNext is true while an item is available and false once the enumerator is
                // exhausted, so a short or empty list marks the end.
                bool done = items.MoveNext();
                if (!done)
                    break;
                buffer.Add(items.Current);
            }
            return buffer;
        }

        /// <summary>
        /// mapping the items to given workers, each worker is applied to process some of the items
        /// </summary>
        /// <typeparam name="W">type W is totally dependent on type T. and it inherits from MapWorker<typeparamref name="T"/></typeparam>
        /// <param name="items">all of the items, which will be divided into the buffer for each worker</param>
        /// <param name="workers">the workers, which must inherit from MapWorker<typeparamref name="T"/></param>
        public void doMapping<W>(List<T> items, IList<W> workers) where W : MapWorker<T>
        {
            int itemCount = items.Count;
            int workerCount = workers.Count;
            // With zero workers, both divisions throw DivideByZeroException before any worker is
            // touched.
            int chunk = itemCount / workerCount;    // Division is truncating
            int extra = itemCount % workerCount;    // Remainder

            // First, need to divide the items into the buffer for each worker
            int i, start, end;
            
            for (i = 0; i < workerCount; i++)
            {
                // Workers are reused for every batch by the enumerator overload, so without this
                // clear their items would pile up from earlier batches.
                workers[i].Items.Clear();
                start = i * chunk;
                // end is a count for GetRange, not an index: every worker takes chunk items and
                // the last also takes the remainder. With 10 items and 3 workers, chunk is 3 and
                // extra is 1, so the ranges are 0-2, 3-5 and 6-9. With fewer items than workers,
                // chunk is 0 and only the last worker gets anything.
                end = chunk + ((i + 1 < workerCount) ? 0 : extra);
                workers[i].Items.AddRange(items.GetRange(start, end));
            }

            // Then, need to run each worker (in background threads) until done.
            List<Thread> threads = new List<Thread>();
            Thread t;

            // Start all the workers...
            foreach (W w in workers)
            {
                // One new thread per worker on every call. Map runs concurrently across workers,
                // so any state the workers share needs its own locking.
                t = new Thread(w.Run);
                t.Start();
                threads.Add(t);
            }

            // Join all the threads...
            foreach (Thread thrd in threads)
            {
                // The method returns only after every worker has finished. The enumerator overload
                // depends on this before it refills the same workers with the next batch.
                thrd.Join();
            }

            // No return value here, simply stores in each worker...
        }

        /// <summary>
        /// mapping all items to each given worker. each work maps the items from the buffer until the items are done
        /// </summary>
        /// <param name="items">all items as an enumrator, can fetch one item each time</param>
        /// <param name="workers">all the workers in the working list</param>
        public void doMapping(IEnumerator<T> items, IList<MapWorker<T>> workers)
        {
            while (true)
            {
                List<T> buffer = FillBuffer(items);
                // An empty buffer is the only exit. With BufferSize at zero or below, this happens
                // on the first pass and nothing is mapped.
                if (buffer.Count == 0)
                {
                    return;
                }
                doMapping<MapWorker<T>>(buffer, workers);
            }
        }

        /// <summary>
        /// MapWorker abstract class, Taking an item "U" and handle it. (like sentences...etc). support operation of spin off different threads
        /// </summary>
        /// <typeparam name="U">U generics, can deal with any types</typeparam>
        public abstract class MapWorker<U>
        {

            /// <summary>
            /// The protected constructor for this class.
            /// This is so that we can only create sub-classes of this class. 
            /// External users won't be able to instantiate this class themselves.
            /// </summary>
            protected MapWorker() { }

            /// <summary>
            /// This is the method we will run in a separate thread. 
            /// This method will, in turn, call the "Map()" method on each item in the "items" collection.
            /// </summary>
            public void Run()
            {
                foreach (U item in items)
                {
                    Map(item);
                }
            }

            /// <summary>
            /// This is the dispatching method that will be called by the Run() method
            /// </summary>
            /// <param name="item">type U mapped item can be any type</param>
            public abstract void Map(U item);

            /// <summary>
            /// Owned by this worker and replaced by doMapping before each run; Run reads it without
            /// locking.
            /// </summary>
            List<U> items = new List<U>();
            public List<U> Items { get { return items; } internal set { } }
        }
    }
}
