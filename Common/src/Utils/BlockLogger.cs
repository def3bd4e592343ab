/*
 * Static logger that sends text to up to three places: standard error when WriteToConsole is on,
 * an optional TextWriter log, and OnLog subscribers. Before output, each line is prefixed with one
 * tab per open block. OpenBlock and CloseBlock write brace lines and move a static indent level
 * shared by every caller. Block and TimingBlock call these from a constructor and Dispose so a
 * using() statement brackets a region; TimingBlock also puts the elapsed time in the closing line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Common.Utils
{
  //convenience class for timing a region of code
  //-TimeBlock blah = new TimingBlock()
  public class BlockLogger
  {
    /// <summary>
    /// Read only when LogFileName opens a file: true truncates it, false appends.
    /// </summary>
    public static bool ClobberMode = false;

    public delegate void LogEvent(string s);
    private static LogEvent s_logEvent;

    //
    // Convenience logging functionality
    //
    public static void Write(string s, params object[] args)
    {
      // The formatted text goes through the single-string overload, so literal braces in s must be
      // doubled.
      Write(String.Format(s, args));
    }

    public static void Write(string s)
    {
      // Indentation is applied before any output, so console, file and event all get the same
      // text; with indent 1, Write("a") then Write("b") produces "\ta\tb".
      s = GetIndentProcessedString(s);
      if (s_fWriteToConsole)
        Console.Error.Write(s);

      if (s_twLog != null)
        s_twLog.Write(s);

      if (s_logEvent != null)
        s_logEvent(s);
    }

    public static void WriteLine(string s, params object[] args)
    {
      WriteLine(String.Format(s, args));
    }

    public static void WriteLine(string s)
    {
      s = GetIndentProcessedString(s);
      if (s_fWriteToConsole)
        Console.Error.WriteLine(s);

      if (s_twLog != null)
        s_twLog.WriteLine(s);

      // Subscribers only receive strings, so the line end is appended here.
      if (s_logEvent != null)
        s_logEvent(s + Environment.NewLine);
    }

    /// <summary>
    /// Writes an untabbed empty line because it skips GetIndentProcessedString.
    /// </summary>
    public static void WriteLine()
    {
      if (s_fWriteToConsole)
        Console.Error.WriteLine();

      if (s_twLog != null)
        s_twLog.WriteLine();

      if (s_logEvent != null)
        s_logEvent(Environment.NewLine);
    }

    public static void LogStat(string name, object value)
    {
      // Name is left-aligned in 30 columns, value right-aligned in 20, then the value's runtime
      // type name, so value must be non-null.
      WriteLine("## {0,-30} {1,20} {2}", name, value, value.GetType().Name);
    }

    /// <summary>
    /// OnLog subscribers are not flushed.
    /// </summary>
    public static void Flush()
    {
      if (s_fWriteToConsole)
        Console.Error.Flush();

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

        s_strLogfile = value;

        //if non-empty, open the new log file
        if (value != null && value.Length > 0)
        {
          FileMode mode = ClobberMode ? FileMode.Create : FileMode.Append;
          // ReadWrite sharing lets other readers open the file meanwhile; AutoFlush pushes each
          // write straight to the file.
          s_twLog = new StreamWriter(new FileStream(s_strLogfile, mode, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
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

        // Unlike LogFileName, this does not change s_strLogfile.
        s_twLog = value;
      }
    }

    protected static bool s_fWriteToConsole = true;
    public static bool WriteToConsole
    {
      get { return s_fWriteToConsole; }
      set { s_fWriteToConsole = value; }
    }

    //
    // Block operating functions
    //
    public static void OpenBlock()
    {
      OpenBlock("");
    }

    public static void OpenBlock(string msgFmt, params object[] args)
    {
      OpenBlock(String.Format(msgFmt, args));
    }

    public static void OpenBlock(string msg)
    {
      // OpenBlock("load") writes "[load] {" at the current depth, and later lines get one more
      // tab; an empty msg writes " {".
      WriteLine((msg.Length > 0 ? String.Format("[{0}]", msg) : "") + " {");
      indentLevel++;
    }
    /// <summary>
    /// Each OpenBlock needs a matching CloseBlock to return later output to the earlier depth.
    /// </summary>
    protected static int indentLevel = 0;

    public static void CloseBlock()
    {
      CloseBlock("");
    }

    public static void CloseBlock(string msg)
    {
      // Decrementing before writing lines the closing brace up with its opening line; the check
      // keeps an extra CloseBlock from going below zero.
      if (indentLevel > 0)
        indentLevel--;
      WriteLine("} " + (msg.Length > 0 ? String.Format("[{0}]", msg) : ""));
    }

    public static void CloseBlock(string msgFmt, params object[] args)
    {
      CloseBlock(String.Format(msgFmt, args));
    }

    protected static string GetIndentProcessedString(string str)
    {
      if (indentLevel == 0)
        return str;

      StringBuilder sb = new StringBuilder();
      // Both CRLF and LF breaks are rejoined with Environment.NewLine; a trailing break gives an
      // empty last part that still gets the tabs.
      string[] parts = Regex.Split(str, @"\r?\n");
      foreach (string s in parts)
      {
        string line = GetIndentPrefix() + s;
        if (sb.Length > 0)
          sb.Append(Environment.NewLine);
        sb.Append(line);
      }
      return sb.ToString();
    }
    protected static string GetIndentPrefix()
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < indentLevel; i++)
        sb.Append("\t");
      return sb.ToString();
    }
    //
    // Support for IDisposable/using() functionality
    //
    public class Block : IDisposable
    {
      public Block()
      {
        BlockLogger.OpenBlock();
      }
      public Block(string msg)
      {
        BlockLogger.OpenBlock(msg);
      }
      public Block(string msgFmt, params object[] args)
      {
        BlockLogger.OpenBlock(msgFmt, args);
      }

      #region IDisposable Members

      public void Dispose()
      {
        // Closes with no message, matching the constructor's OpenBlock.
        BlockLogger.CloseBlock();
      }

      #endregion
    }
    public class TimingBlock : IDisposable
    {
      Stopwatch sw = new Stopwatch();

      public TimingBlock()
      {
        Open("");
      }
      public TimingBlock(string msg)
      {
        Open(msg);
      }
      public TimingBlock(string msgFmt, params object[] args)
      {
        Open(String.Format(msgFmt, args));
      }

      protected void Open(string msg)
      {
        BlockLogger.OpenBlock(msg);
        // Started after the header is written, so writing the header is not timed.
        sw.Start();
      }

      #region IDisposable Members

      public void Dispose()
      {
        // Whole milliseconds only: 1534 ms closes as "} [00:00:01.5340000]".
        BlockLogger.CloseBlock(TimeSpan.FromMilliseconds((double)sw.ElapsedMilliseconds).ToString());
      }

      #endregion
    }

    public static event LogEvent OnLog
    {
      add
      {
        LogEvent  ov;
        LogEvent  nv;
        // Lock-free subscribe: combine from a snapshot and retry if another thread changed
        // s_logEvent meanwhile, so concurrent additions are not lost.
        do
        {
          ov = s_logEvent;
          nv = (LogEvent )System.Delegate.Combine(ov, value);
        } while (System.Threading.Interlocked.CompareExchange(ref s_logEvent, nv, ov) != ov);
      }
      remove
      {
        LogEvent  ov;
        LogEvent  nv;
        do
        {
          ov = s_logEvent;
          // Removing a handler that is not subscribed leaves the list as it was.
          nv = (LogEvent )System.Delegate.Remove(ov, value);
        } while (System.Threading.Interlocked.CompareExchange(ref s_logEvent, nv, ov) != ov);
      }
    }
  }
}
