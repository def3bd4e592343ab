/*
 * Static logger that sends each message to standard error, an optional UTF-8 log file or
 * caller-supplied writer, and any OnLog subscribers. Line writes can be prefixed with a local
 * timestamp, controlled by WriteTimestamp, while Write(string) never adds one. A shared instance
 * also provides a percentage progress writer. The log file and the writer share one slot, so
 * setting either one closes whatever was open before.
 */
using System.IO;
using System.Text;

namespace Common.Utils
{
  public class Logger
  {
    public static bool WriteTimestamp = true; // turning this on breaks output completely... e.g. when generating static case extension lists.
    public static bool WriteToDebugger = false;

    public delegate void LogEvent(string s);
    private static LogEvent s_logEvent;

    //
    // Convenience logging functionality
    //
    public static void Write(string s, params object[] args)
    {
      Write(string.Format(s, args));
    }

    public static void Write(string s)
    {
      if (s_fWriteToConsole)
        System.Console.Error.Write(s);

      if (s_twLog != null)
        s_twLog.Write(s);

      if (s_logEvent != null)
        s_logEvent(s);
    }

    public static void WriteLine(string s, params object[] args)
    {
      WriteLine(string.Format(s, args));
    }

    public static void WriteLine(string s)
    {
      WriteLine(s, WriteTimestamp);
    }

    public static void WriteLine(string s, bool timestamp)
    {
      if (timestamp)
      {
        // The round-trip format of local time ends in the UTC offset. Cutting at the last '+' or
        // '-' drops the offset and keeps the date, time and fractional seconds. The line is then
        // the stamp, a tab, a bar and the text.
        string str = System.DateTime.Now.ToString("o");
        str = str.Remove(str.LastIndexOfAny(new char[] { '+', '-' }));
        s = str + "\t|" + s;
      }

      if (s_fWriteToConsole)
        System.Console.Error.WriteLine(s);

      if (s_twLog != null)
        s_twLog.WriteLine(s);

      if (s_logEvent != null)
        s_logEvent(s + System.Environment.NewLine);
    }

    public static void WriteLine()
    {
      if (WriteTimestamp)
      {
        string str = System.DateTime.Now.ToString("o");
        str = str.Remove(str.LastIndexOfAny(new char[] { '+', '-' }));
        // With timestamps on, an empty line still carries the stamp, here placed after a leading
        // tab rather than before a bar.
        str = "\t" + str;

        if (s_fWriteToConsole)
          System.Console.Error.WriteLine(str);

        if (s_twLog != null)
          s_twLog.WriteLine(str);

        if (s_logEvent != null)
          s_logEvent(str + System.Environment.NewLine);
      }
      else
      {
        if (s_fWriteToConsole)
          System.Console.Error.WriteLine();

        if (s_twLog != null)
          s_twLog.WriteLine();

        if (s_logEvent != null)
          s_logEvent(System.Environment.NewLine);
      }
    }

    // progress of long reads and writes: iDone of iTotal, in percent
    public static readonly Logger Instance = new Logger();

    public void Write(int iDone, int iTotal)
    {
      // The leading carriage return redraws the same console line, and 100L keeps iDone times 100
      // from overflowing int. For example, 37 of 200 prints " 18%". A newline is added once iDone
      // reaches iTotal, and an iTotal of 0 reports 100%.
      Write("\r{0,3}%{1}", iTotal == 0 ? 100 : iDone * 100L / iTotal, iDone >= iTotal ? System.Environment.NewLine : "");
    }

    public static void LogStat(string name, object value)
    {
      WriteLine("## {0,-30} {1,20} {2}", name, value, value.GetType().Name);
    }

    public static void Flush()
    {
      if (s_fWriteToConsole)
        System.Console.Error.Flush();

      if (s_twLog != null)
        s_twLog.Flush();
    }

    protected static string s_strLogfile;
    public static string LogFileName
    {
      get { return s_strLogfile; }
      set
      {
        //if no change, ignore
        if (s_strLogfile == value)
          return;

        //close existing log file if it's open
        if (s_twLog != null)
        {
          s_twLog.Close();
          s_twLog = null;
        }

        // A new file is always opened for appending, as UTF-8 with AutoFlush, and
        // FileShare.ReadWrite lets other processes read it meanwhile. A null or empty name only
        // closes the old file.
        s_strLogfile = value;

        //if non-empty, open the new log file
        if (value != null && value.Length > 0)
          s_twLog = new StreamWriter(new FileStream(s_strLogfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
      }
    }

    protected static TextWriter s_twLog;
    public static TextWriter LogWriter
    {
      get { return s_twLog; }
      set
      {
        //close the existing log file if open
        if (s_twLog != null)
        {
          s_twLog.Close();
          s_twLog = null;
        }

        // Replaces the writer without touching LogFileName, so the stored name can differ from
        // where output actually goes.
        s_twLog = value;
      }
    }

    protected static bool s_fWriteToConsole = true;
    public static bool WriteToConsole
    {
      get { return s_fWriteToConsole; }
      set { s_fWriteToConsole = value; }
    }

    /// <summary>
    /// Lock-free update: read the current list, combine or remove, and retry whenever
    /// CompareExchange shows that another thread swapped the field first.
    /// </summary>
    public static event LogEvent OnLog
    {
      add
      {
        LogEvent ov;
        LogEvent nv;
        do
        {
          ov = s_logEvent;
          nv = (LogEvent)System.Delegate.Combine(ov, value);
        } while (System.Threading.Interlocked.CompareExchange(ref s_logEvent, nv, ov) != ov);
      }
      remove
      {
        LogEvent ov;
        LogEvent nv;
        do
        {
          ov = s_logEvent;
          nv = (LogEvent)System.Delegate.Remove(ov, value);
        } while (System.Threading.Interlocked.CompareExchange(ref s_logEvent, nv, ov) != ov);
      }
    }
  }
}
