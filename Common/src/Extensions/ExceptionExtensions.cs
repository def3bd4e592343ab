using System;
using System.Collections.Generic;

namespace Common.Utils
{
  public static class ExceptionExtensions
  {
    /// <summary>
    /// Returns e itself when it has no inner exception; a null e throws NullReferenceException.
    /// </summary>
    public static Exception GetInnermostException(this Exception e)
    {
      Exception inner = e;
      while (inner.InnerException != null)
      {
        inner = inner.InnerException;
      }

      return inner;
    }

    /// <summary>
    /// Return all the inner exceptions, outermost first. The exception itself is not included.
    /// </summary>
    public static IEnumerable<Exception> GetAllInnerExceptions(this Exception e)
    {
      // Runs lazily: nothing, not even the null dereference, happens until enumeration. The
      // sequence is empty when e has no inner exception.
      Exception inner = e;
      while (inner.InnerException != null)
      {
        inner = inner.InnerException;
        yield return inner;
      }
    }
  }
}
