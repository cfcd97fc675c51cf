/*
 * Sets the diagnostics log factory to one that hands out the no-op NullLog for every category,
 * silencing library logging, while the agent's own Log output still goes to the debugger.
 */
using System;
using JetBrains.Diagnostics;
using JetBrains.Diagnostics.Internal;

namespace JetBrains.HotReloadAgent
{
  public sealed class NullLoggerFactory : ILogFactory
  {
    /// <summary>
    /// Private, so the only instance is the one Enable creates and installs.
    /// </summary>
    private NullLoggerFactory()
    {
    }

    public ILog GetLog(string category)
    {
      return NullLog.Instance;
    }

    public static void Enable()
    {
      try
      {
        Log.UsingLogFactory(new NullLoggerFactory());
      }
      catch (Exception e)
      {
        HotReloadAgent.LogError($"Unable to the disable default console logger: {e.Message}");
      }
    }
  }
}
