/*
 * Class attribute whose Description ArgParser prints below its usage line.
 */
using System;

namespace Common.Utils.ArgumentParsing
{
  //Usage attribute class
  [AttributeUsage(AttributeTargets.Class)]
  public class Usage : Attribute
  {
    public string Description;
    public Usage(string description) { Description = description; }
  }
}
