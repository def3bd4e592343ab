/*
 * Binds one Arg attribute to one field of a target object and writes command-line values into that
 * field by reflection. ArgParser creates one per attributed field. It calls Set() for a bare flag
 * or Set(string) for a supplied value. Once all args are read, it calls Validate(), which rejects
 * a required field that was never set. Failures surface as SetException, which ArgParser turns
 * into an error and usage message.
 */
using System;
using System.Reflection;

namespace Common.Utils.ArgumentParsing
{
  internal class InternalArgField : IInternalArg
  {
    private object m_o;
    private FieldInfo m_fi;
    private Arg m_a;
    private bool m_fSet;

    public InternalArgField(object o, FieldInfo fi, Arg a)
    {
      m_o = o;
      m_fi = fi;
      m_a = a;
      m_fSet = false;
    }

    public void Set()
    {
      try
      {
        if (m_fi.FieldType != typeof(bool) && m_a.DefaultValue == null)
          throw new SetException(string.Format("Can't specify arg without value on {0}; no default value", m_a.ToString()));


        // A bare flag stores the declared default if there is one, otherwise true, so a bool flag
        // with no default becomes true.
        object val = m_a.DefaultValue != null ? m_a.DefaultValue : true;
        m_fi.SetValue(m_o, val);

        m_fSet = true;
      }
      catch (Exception)
      {
        throw new SetException(string.Format("Failed to set value of {0}", m_a.ToString()));
      }
    }

    public void Set(string val)
    {
      try
      {
        if (m_fi.FieldType == typeof(String))
        {
          m_fi.SetValue(m_o, val);
        }
        else
        {
          // Non-string fields need a public static Parse(string). For example, an int field given
          // "42" calls Int32.Parse and stores 42. A type without such a method leaves mi null, and
          // the call fails into the catch below.
          MethodInfo mi = m_fi.FieldType.GetMethod("Parse", new Type[] { typeof(string) });
          object o = mi.Invoke(null, new object[] { val }); //unboxed type from Parse
          m_fi.SetValue(m_o, o); //boxes into m_f's type for us
        }

        m_fSet = true;
      }
      catch (Exception)
      {
        throw new SetException(string.Format("Failed to set value of {0}", m_a.ToString()));
      }
    }

    public void Validate()
    {
      if (!m_a.Optional && !m_fSet)
        throw new SetException(string.Format("Failed to specify value for required {0}", m_a.ToString()));
    }

    public Arg Arg
    {
      get { return m_a; }
    }
  }
}
