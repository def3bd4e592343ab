using System;

namespace Common.Utils
{
  /// <summary>
  /// For numeric type parsing while handling failure.
  /// </summary>
  public static class NumberParseExtensions
  {
    /// <summary>
    /// Wraps Int32.TryParse while throwing a given exception if the parse fails.
    /// </summary>
    public static int ParseIntOrThrow(this string str, string failMessage)
    {
      int parsedInt;
      // Uses the current culture. Null, empty, malformed and out-of-range input such as
      // "3000000000" all end in the FormatException below.
      if (Int32.TryParse(str, out parsedInt))
      {
        return parsedInt;
      }
      else
      {
        throw new FormatException(failMessage);
      }
    }

    /// <summary>
    /// Wraps Double.TryParse while throwing a given exception if the parse fails.
    /// </summary>
    public static double ParseDoubleOrThrow(this string str, string failMessage)
    {
      double parsedDouble;
      // The current culture decides the decimal separator, so "1.5" may fail to parse under some
      // cultures.
      if (Double.TryParse(str, out parsedDouble))
      {
        return parsedDouble;
      }
      else
      {
        throw new FormatException(failMessage);
      }
    }
  }
}
