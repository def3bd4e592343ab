using System;
using System.Diagnostics.CodeAnalysis;

namespace Common.Utils
{
  public static class EventExtensions
  {
    /// <summary>
    /// Use this for most events, because this allows passing a more detailed set of args.
    /// E.g. EventHandler&lt;IntEventArgs&gt;, instead of EventHandler&lt;EventArgs&gt;.
    /// </summary>
    public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
    {
      // An event with no subscribers is null. Because handler is a copy of the reference, a
      // subscriber leaving after this check cannot make the call fail.
      if (handler != null)
      {
        handler(sender, args);
      }
    }

    /// <summary>
    /// Use this to avoid declaring custom EventArgs classes if you don't need to transfer args.
    /// </summary>
    public static void Raise(this EventHandler<EventArgs> handler, object sender)
    {
      if (handler != null)
      {
        // Handlers always get EventArgs.Empty, never null, as args.
        handler(sender, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Use this only for events without specified EventArgs types.
    /// </summary>
    public static void Raise(this EventHandler handler, object sender)
    {
      if (handler != null)
      {
        handler(sender, EventArgs.Empty);
      }
    }
  }
}
