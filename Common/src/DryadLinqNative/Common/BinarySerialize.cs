/*
 * Streams objects of one type to and from a file through a SerializationBuffer, logging how many
 * were moved. Reading goes through a single instance supplied up front, and writing asks each item
 * to write itself.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Common.IO
{
    public class BinaryAll<T> where T : IReadWriteBinary
    {
        public BinaryAll(T reader)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Lazy iterator, so the file opens only on the first MoveNext. Reading stops at the first
        /// null from ReadBinary, and the count is printed only if the caller enumerates to the end.
        /// </summary>
        public IEnumerable<T> ReadAll(string sFilename)
        {
            int i = 0;
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, FileAccess.Read))
            {
                for (object item; (item = m_reader.ReadBinary(sb)) != null; i++)
                {
                    yield return (T)item;
                }
            }
            Console.WriteLine("{0:#,0} objects read from {1}", i, sFilename);
        }

        public long WriteAll(IEnumerable<T> E, string sFilename)
        {
            long retDoc = 0;
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, FileAccess.Write))
            {
                foreach (T item in E)
                {
                    retDoc++;
                    item.WriteBinary(sb);
                }
            }
            Console.WriteLine("{0:#,0} objects written to {1}", retDoc, sFilename);
            return retDoc;
        }

        /// <summary>
        /// Instance whose ReadBinary produces every object that ReadAll returns.
        /// </summary>
        T m_reader;
    }
}
