/*
 * Declares two attributes: one carries the description of a member marked as a global option, and
 * the other carries an older name for an option.
 */
namespace Common.Utils
{
  //globaloption decorator for a property
  public class GlobalOptionAttribute : System.Attribute
  {
    protected string m_sDescription;
    public GlobalOptionAttribute(string Description) { m_sDescription = Description; }

    public string Description { get { return m_sDescription; } }
  }

  public class DeprecatedNameOptionAttribute : System.Attribute
  {
    public string OldName;
    public DeprecatedNameOptionAttribute(string oldname) { OldName = oldname; }
  }
}
