using System;

namespace Common.Utils.ArgumentParsing
{
  //
  //exception thrown when something goes wrong when trying to Set an argument
  //when LHS is an incompatible type, for instance
  //
  public class SetException : Exception
  {
    /// <summary>
    /// Callers read What; the base Message is left at its default.
    /// </summary>
    public string What;
    public SetException(string s)
    {
      What = s;
    }
  }
}
