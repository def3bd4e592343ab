using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Common.Utils.ArgumentParsing
{
  //ArgParser Class
  //thin version of semi-generic console parser
  //call constructor with args and any objects that have arg fields
  public class ArgParser
  {
    //
    //list of all arguments added to the parser
    //possibly there are no actual arguments - usage line just won't give much info...
    //
    private object m_o;
    private List<IInternalArg> m_arrayArgs;

    //
    //autoparser constructor - looks for arguments in the object data
    //
    public ArgParser(string[] args, object o)
    {
      m_o = o;
      m_arrayArgs = new List<IInternalArg>();
      Type attr_arg = typeof(Arg);
      Type oInfo = o.GetType();

      // Public and non-public instance fields are scanned. Each Arg attribute on a field adds its
      // own entry, and inherited attributes count.
      FieldInfo[] fiArr = oInfo.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      foreach (FieldInfo fi in fiArr)
      {
        //check whether this field has attributes...
        foreach (Arg a in fi.GetCustomAttributes(attr_arg, true))
        {
          IInternalArg ia = new InternalArgField(o, fi, a);
          m_arrayArgs.Add(ia);
        }
      }

      // 1) Read argument list. Arguments can be specified as:
      // --long_name val
      // --long_name=val
      // -short_name val (where short_name is a single character)
      // -short_name0val (where short_name is a single character)
      // unarg (positional or leftover)
      //
      // 2) Check that all required arguments have been set
      //
      try
      {
        // Positions are counted from 1.
        int iNextPositional = 1;
        for (int iArg = 0; iArg < args.Length; iArg++)
        {
          IInternalArg current = null;

          // Checked before the single-dash case so that "--name" is not read as the short name
          // '-'.
          if (args[iArg].StartsWith("--"))
          {
            //named argument (--argname)
            int iEquals = args[iArg].IndexOf('=');
            string strArgName;
            string strArgVal;
            // Without '=', the value-less Set() is used.
            if (iEquals == -1)
            {
              strArgName = args[iArg].Substring(2);
              strArgVal = null;
            }
            else
            {
              // The first '=' splits the text: for "--out=a=b", iEquals is 5, the name is
              // Substring(2, 3) = "out" and the value is "a=b".
              strArgName = args[iArg].Substring(2, iEquals - 2);
              strArgVal = args[iArg].Substring(iEquals + 1);
            }

            current = GetArgByLongname(strArgName);
            // Usage never returns because it exits the process, so current is not null past this
            // block. Help names are matched case-insensitively; declared names are not.
            if (current == null)
            {
              string strFlagName = strArgName.ToLower();
              if (strFlagName == "help" || strFlagName == "?" || strFlagName == "h")
              {
                Usage();
              }
              else
                Usage(string.Format("Unrecognized argument \"{0}\"", strArgName));
            }

#pragma warning disable CS0612 // Type or member is obsolete
            if (strArgVal == null)
              current.Set();
            else
              current.Set(strArgVal);
#pragma warning restore CS0612 // Type or member is obsolete
          }
          else if (args[iArg][0] == '-' || args[iArg][0] == '/')
          {
            // A lone "-" or "/" is taken as a positional value.
            if (args[iArg].Length > 1)
            {
              //short name
              char strArgName = args[iArg][1];
              // Only the second character names the arg; the rest is its value, so "-o5" sets 'o'
              // to "5".
              current = GetArgByShortname(args[iArg][1]);
              if (current == null)
              {
                strArgName = char.ToLower(strArgName);
                if (strArgName == 'h' || strArgName == '?')
                {
                  Usage();
                }
                else
                  Usage(string.Format("Unrecognized argument \"{0}\"", args[iArg][1]));
              }

              if (args[iArg].Length > 2)
              {
                //set the value
                current.Set(args[iArg].Substring(2));
              }
              else //argument, no val, so assume bool / flag
              {
                current.Set();
              }
            }
            else
            {
              current = GetPositionalArg(iNextPositional);
              if (current == null) //wouldn't even be able to tell whether they wanted positional or named...
              {
                Usage(string.Format("Can't {0} named argument(s)", iNextPositional));
              }

              current.Set(args[iArg]);
              iNextPositional++;
            }
          }
          else
          {
            // Each plain value takes the next position in command-line order.
            current = GetPositionalArg(iNextPositional);
            if (current == null)
            {
              Usage(string.Format("Can't {0} named argument(s)", iNextPositional));
            }

            current.Set(args[iArg]);
            iNextPositional++;
          }
        }

        //make sure we got all required args
        foreach (IInternalArg ia in m_arrayArgs)
          ia.Validate();
      }
      catch (SetException se)
      {
        // Reached from a failed Set or from Validate, which runs only after every arg is consumed.
        // Prints the message and usage, then exits.
        Usage(se.What); //no return
      }
    }

    //
    //simple lookups
    //
    private IInternalArg GetArgByLongname(string name)
    {
      foreach (IInternalArg a in m_arrayArgs)
      {
        // The first match in field order wins; later entries with the same name are never reached.
        if (a.Arg.ArgType == ArgType.Named && a.Arg.Longname == name)
          return a;
      }
      return null;
    }
    private IInternalArg GetArgByShortname(char c)
    {
      foreach (IInternalArg a in m_arrayArgs)
      {
        if (a.Arg.ArgType == ArgType.Named && a.Arg.Shortname == c)
          return a;
      }
      return null;
    }
    /// <summary>
    /// An exact Position match beats the Leftover arg, which takes any value with no matching
    /// position. Returns null only when neither exists.
    /// </summary>
    private IInternalArg GetPositionalArg(int i)
    {
      foreach (IInternalArg a in m_arrayArgs)
      {
        if (a.Arg.ArgType == ArgType.Positional && a.Arg.Position == i)
          return a;
      }
      foreach (IInternalArg a in m_arrayArgs)
      {
        if (a.Arg.ArgType == ArgType.Leftover)
          return a;
      }

      return null;
    }

    private void Usage(string error)
    {
      // All usage output goes to standard error.
      Console.Error.WriteLine("\nERROR: {0}", error);
      Usage();
    }
    private void Usage()
    {
      Type attr_usage = typeof(Usage);
      string strBinName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
      string strDescription = null;

      // If the class carries several Usage attributes, the last one returned supplies the
      // description.
      foreach (Attribute attr in m_o.GetType().GetCustomAttributes(attr_usage, true))
        strDescription = ((Usage)attr).Description;

      // Sorts the list in place. The list is not searched again afterwards, because Die follows.
      m_arrayArgs.Sort(new ArgSorter());

      Console.Error.Write("\nUsage: {0} ", strBinName);
      foreach (IInternalArg arg in m_arrayArgs)
      {
        Console.Error.Write("{0} ", arg.Arg.UsageLineText());
      }
      Console.Error.WriteLine();

      if (strDescription != null)
      {
        Console.Error.WriteLine();
        Console.Error.WriteLine(strDescription);
      }

      foreach (IInternalArg arg in m_arrayArgs)
      {
        string strArgDesc = arg.Arg.GetLongDescription();
        if (strArgDesc != null)
          Console.Error.WriteLine(strArgDesc);
      }

      Die();
    }

    /// <summary>
    /// Order is Named, then Positional by ascending Position, then Leftover. List.Sort is unstable,
    /// so named args may print in any order.
    /// </summary>
    private class ArgSorter : IComparer<IInternalArg>
    {
      public int Compare(IInternalArg a1, IInternalArg a2)
      {
        if (a1.Arg.ArgType == a2.Arg.ArgType) //both required, both option, or both positional
        {
          if (a1.Arg.ArgType != ArgType.Positional)
            return 0; // 2 named...  (do we care about order?)
          //two positional
          int iRes = a1.Arg.Position - a2.Arg.Position;

          return iRes;
        }
        else if (a1.Arg.ArgType == ArgType.Named)
          return -1;
        else if (a2.Arg.ArgType == ArgType.Named)
          return 1;
        else if (a1.Arg.ArgType == ArgType.Positional)
          return -1;
        else if (a2.Arg.ArgType == ArgType.Positional)
          return 1;
        else
          return 0; //same
      }
    }

    private void Die()
    {
      // Exits with code 1 even when help was asked for, so no Usage call ever returns.
      Environment.Exit(1);
    }
  }
}
