/*
 * Opens files for reading or writing. Each opening is written as a lambda and handed to Open,
 * which runs it through Retry.Invoke with this instance's TryCount and TryInterval and returns
 * what the lambda stored. Exists calls File.Exists directly.
 */
using System;
using System.IO;
using System.Text;
using Common.Utils;

namespace Common.IO
{
    /// <summary>
    /// Opens files, trying again when opening fails with an I/O error.
    /// </summary>
    public class RetryFile : RetryIoBase
    {
        public static readonly RetryFile Default = new RetryFile(DefaultTryCount, DefaultTryInterval);

        public RetryFile(int tryCount, int tryInterval)
            : base(tryCount, tryInterval)
        {
        }

        /// <summary>
        /// The TimeSpan is cut to whole milliseconds: 1.5 seconds becomes 1500, and 0.9
        /// milliseconds becomes 0.
        /// </summary>
        public RetryFile(int tryCount, TimeSpan tryInterval)
            : base(tryCount, (int)tryInterval.TotalMilliseconds)
        {
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public StreamReader OpenText(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks)
        {
            return Open(() => new StreamReader(path, encoding, detectEncodingFromByteOrderMarks));
        }

        public StreamWriter CreateText(string path, Encoding encoding)
        {
            // Passing false makes the writer overwrite an existing file instead of appending to
            // it.
            return Open(() => new StreamWriter(path, false, encoding));
        }

        public FileStream OpenRead(string path)
        {
            // FileShare.Read lets others read the file while this stream is open but not write to
            // it.
            return Open(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public FileStream OpenWrite(string path)
        {
            // FileMode.Create empties an existing file, and FileShare.None keeps others out until
            // the stream is closed.
            return Open(() => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None));
        }

        private T Open<T>(Func<T> open)
        {
            T result = default(T);
            Retry.Invoke(() => result = open(), TryCount, TryInterval);
            return result;
        }
    }
}
