/*
 * Wraps Directory calls in an object that carries a try count and interval, usually the shared
 * Default built from the base class's defaults. GetDirectories runs through Retry.Invoke with
 * TryCount and TryInterval, while Exists calls Directory.Exists directly.
 */
using System.IO;

namespace Common.IO
{
    /// <summary>
    /// Looks at directories, trying again when that fails with an I/O error.
    /// </summary>
    public class RetryDirectory : RetryIoBase
    {
        public static readonly RetryDirectory Default = new RetryDirectory(DefaultTryCount, DefaultTryInterval);

        public RetryDirectory(int tryCount, int tryInterval)
            : base(tryCount, tryInterval)
        {
        }

        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public string[] GetDirectories(string path)
        {
            // The pattern "*" matches every subdirectory name.
            return GetDirectories(path, "*");
        }

        public string[] GetDirectories(string path, string searchPattern)
        {
            string[] result = null;
            Common.Utils.Retry.Invoke(() => result = Directory.GetDirectories(path, searchPattern), TryCount, TryInterval);
            return result;
        }
    }
}
