using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// base class for data structures that use linked lists
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SLListNode<T>
    {
        public T Data;
        public SLListNode<T> Next;

        public SLListNode(T t, SLListNode<T> n) { Data = t; Next = n; }
        public SLListNode(T t) { Data = t; Next = null; }
        public SLListNode() { Data = default(T); Next = null; }

        /// <summary>
        /// Yields this node's Data first, then each following node's, stopping when Next is null.
        /// </summary>
        public IEnumerable<T> Enumerate()
        {
            for (SLListNode<T> n = this; n != null; n = n.Next)
            {
                yield return n.Data;
            }
        }
    }
}
