using System;

namespace Common.Utils.ArgumentParsing
{
  //how an argument is given: by name (--longname, -s), by position, or as any argument left over
  public enum ArgType { Named, Positional, Leftover }

  //Arg attribute class: marks a field that ArgParser sets from the command line
  [AttributeUsage(AttributeTargets.Field)]
  public class Arg : Attribute
  {
    public ArgType ArgType;
    public string Longname;
    public char Shortname;
    public int Position;        //1-based, for positional args
    public object DefaultValue; //the value a named arg given without one takes
    public bool Optional;
    public string Description;

    public Arg(ArgType argType) { ArgType = argType; }

    /// <summary>
    /// Named with Longname "out" and Shortname 'o' gives "--out|-o &lt;value&gt;"; positional 2
    /// with no Longname gives "&lt;arg2&gt;"; Optional wraps the text in brackets.
    /// </summary>
    public string UsageLineText()
    {
      string s;
      // A '\0' Shortname means none, so only the long form shows.
      if (ArgType == ArgType.Named)
        s = "--" + Longname + (Shortname != '\0' ? "|-" + Shortname : "") + " <value>";
      else if (ArgType == ArgType.Positional)
        s = "<" + (Longname ?? "arg" + Position) + ">";
      else
        s = "<" + (Longname ?? "args") + "...>";
      return Optional ? "[" + s + "]" : s;
    }

    public string GetLongDescription()
    {
      // null when there is no Description.
      return Description == null ? null : string.Format("  {0}: {1}", UsageLineText(), Description);
    }

    public override string ToString()
    {
      if (ArgType == ArgType.Named)
        return "argument --" + Longname;
      if (ArgType == ArgType.Positional)
        return "positional argument " + Position;
      return "leftover argument";
    }
  }

  //an argument that the parser sets and checks
  internal interface IInternalArg
  {
    Arg Arg { get; }
    void Set();
    void Set(string val);
    void Validate();
  }
}
