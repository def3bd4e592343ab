/*
 * Wraps a StreamWriter and, after every 100,000 write calls, closes and reopens the same file in
 * append mode, so output keeps accumulating in one file. Each Write and WriteLine overload counts
 * as one call regardless of how much text it writes, and Flush does not count. Close does nothing
 * once the writer is already closed, and the finalizer closes a writer that was left open.
 */
using System.IO;
using System.Text;

namespace BelviNex
{
    class FileWriter
    {
        

        /// <summary>
        /// The call count after which reOpen runs; the counter restarts after each reopen.
        /// </summary>
        private long _maxLineNum = 100000;
        private long _writedLines = 0;
        private bool _ifCont;
        private Encoding _enc;
        private string _filename;
        private StreamWriter _sw;
        private bool _ifOpen;

        /// <summary>
        /// Always appends, whatever ifCont was, so text written before the reopen is kept; the
        /// counter resets to 0 and the call that triggered the reopen then writes to the new
        /// writer.
        /// </summary>
        void reOpen()  
        {
            Close();
            _sw = new StreamWriter(_filename, true, _enc);
            _writedLines = 0;
            _ifOpen = true;
               
        }

        ~FileWriter()
        {
            if (_ifOpen)
            {
                _sw.Close();
                _ifOpen = false;
            }
        }
        public FileWriter(string filename, bool ifCont, Encoding enc)
        {
                _filename = filename;
                _ifCont = ifCont;
                _enc = enc;
                _ifOpen = true;
                // ifCont false overwrites the file; true appends to it.
                _sw = new StreamWriter(_filename, _ifCont, _enc);
               
        }

        public void Close()
        {
            if (_ifOpen)
            {
                _sw.Close();
                _ifOpen = false;
            }
        }


        public void WriteLine(string format, params object[] line)
        {
            
            // The counter is incremented before the check, so calls 1 to 100,000 use the current
            // writer and call 100,001 reopens first.
            if ((++_writedLines) > _maxLineNum)
            {
                reOpen();
            }
            _sw.WriteLine(format,line);
        }

        public void WriteLine(string line)
        { 
            if ((++_writedLines) > _maxLineNum)
            {
                reOpen();
            }
            _sw.WriteLine(line);
        }


        public void Write(string line)
        {

            if ((++_writedLines) > _maxLineNum)
            {
                reOpen();
            }
            _sw.Write(line);
        }

        public void Write(string format, params object[] line)
        {

            if ((++_writedLines) > _maxLineNum)
            {
                reOpen();
            }
            _sw.Write(format, line);
        }



        public void WriteLine()
        {
            if ((++_writedLines) > _maxLineNum)
            {
                reOpen();
            }
            _sw.WriteLine();
        }

        public void Flush()
        {
            _sw.Flush();
        }
        
    }
}
