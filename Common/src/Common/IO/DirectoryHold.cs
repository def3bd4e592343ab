using System;
using System.IO;

namespace Common.IO
{
    /// <summary>
    /// Makes a directory the current directory until disposed, then goes back to the one before,
    /// so that files named relative to it can be opened in the meantime.
    /// </summary>
    public class DirectoryHold : IDisposable
    {
        private readonly string m_sPrevious;

        public DirectoryHold(string sDirectory)
        {
            // Captured before switching so Dispose can return to it; the current directory belongs
            // to the whole process, so other threads see the change too.
            m_sPrevious = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(sDirectory);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_sPrevious);
        }
    }
}
