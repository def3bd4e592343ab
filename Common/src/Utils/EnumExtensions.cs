/*
 * Builds both directions of the name/value mapping for enum T once, at construction, so later
 * conversions are dictionary lookups rather than Enum calls. ToStringFast falls back to ToString
 * for values outside the declared set and caches the result. ParseFast and ParseArray accept only
 * exact, case-sensitive names that are in the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.MT
{
  /// <summary>
  /// Enum utilities
  /// And the Fast enumeration code, which caches the reflection information.
  /// </summary>
  public class EnumExtensions<T>
  {
    private readonly Dictionary<T, string> _toStringCache;
    private readonly Dictionary<string, T> _toEnumCache;

    public EnumExtensions()
    {
      // T carries no enum constraint, so a non-enum T is rejected here at run time.
      if (!typeof(T).IsEnum)
      {
        throw new ArgumentOutOfRangeException("T", "the type can only be an enumeration");
      }

      var values = (T[])Enum.GetValues(typeof(T));
      _toStringCache = new Dictionary<T, string>(values.Length);
      _toEnumCache = new Dictionary<string, T>(values.Length);

      foreach (var v in values)
      {
        _toStringCache[v] = v.ToString();
        // Names come from each value's ToString, so when two names share one value, only the name
        // that ToString returns can be parsed.
        _toEnumCache[v.ToString()] = v;
      }
    }

    public string ToStringFast(T value)
    {
      string val;
      if (_toStringCache.ContainsKey(value))
      {
        val = _toStringCache[value];
      }
      else
      {
        // this may fail with an exception but we let the caller deal with unexpected values
        // and if it does we won't cache it
        val = "(Unknown)";
        try
        {
          val = value.ToString();
          // A flags combination or an out-of-range cast value is formatted once here, then served
          // from the cache on later calls.
          _toStringCache[value] = val;
        }
        catch
        {
        }
      }
      return val;
    }

    public T[] ParseArray(string[] enums)
    {
      if (enums == null) return null;

      // The result keeps input order. One unknown name throws, and no partial array is returned.
      var ret = new T[enums.Length];
      var index = 0;
      foreach (var s in enums)
      {
        if (_toEnumCache.ContainsKey(s))
        {
          ret[index] = _toEnumCache[s];
        }
        else
        {
          throw new ArgumentOutOfRangeException(String.Format("value {0} is not a valid enum", s), "enums");
        }
        index++;
      }

      return ret;
    }

    public T ParseFast(string enumString)
    {
      // A null string yields default(T), the zero value, instead of an error.
      if (enumString == null) return default(T);

      if (_toEnumCache.ContainsKey(enumString))
      {
        return _toEnumCache[enumString];
      }
      else
      {
        throw new ArgumentOutOfRangeException(String.Format("value {0} is not a valid enum", enumString), "enumString");
      }
    }
  }
}
