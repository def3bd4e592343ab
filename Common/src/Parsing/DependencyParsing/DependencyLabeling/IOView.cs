/*
 * Wraps an array as a read-only output view that gives the default value for out-of-range indexes.
 */
namespace Common.DependencyParsing.DependencyLabeling
{
    public class ArrayOutputView<O> : IOutputView<O>
    {
        private O[] m_arr;
        public ArrayOutputView(O[] arr) { m_arr = arr; }

        public O this[int i]
        {
            get { return i >= 0 && i < m_arr.Length ? m_arr[i] : default(O); }
        }
    }
}
