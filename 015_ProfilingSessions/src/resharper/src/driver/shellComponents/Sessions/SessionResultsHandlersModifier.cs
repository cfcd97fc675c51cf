/*
 * Passes a table of messages keyed by HResult to ResultsHandlersModifierBase; its single entry
 * supplies the text for COR_PRF_RUNTIME_TOO_OLD_FOR_DEFERRAL.
 */
using JetBrains.Interop.WinApi;
using JetBrains.ProfilingInstance;
using System.Collections.Generic;
using JetBrains.Application;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class SessionResultsHandlersModifier : ResultsHandlersModifierBase
  {
    /// <summary>
    /// Static, so every instance shares one table.
    /// </summary>
    private static readonly Dictionary<HResults, string> ourOverridenMessages = new Dictionary<HResults, string>
    {
      {
        HResults.COR_PRF_RUNTIME_TOO_OLD_FOR_DEFERRAL,
        "Unable to start profiling: 'Sampling' profiling type is supported only for projects targeting .NET Core 3.1 or later.\nTo profile your project, create a new profiling configuration based on the 'Sampling (.NET Core 3.0 and earlier)' profiling type."
      },
    };

    public SessionResultsHandlersModifier() : base(ourOverridenMessages)
    {
    }
  }
}
