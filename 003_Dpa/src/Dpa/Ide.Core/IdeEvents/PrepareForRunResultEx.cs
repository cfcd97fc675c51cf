/*
 * Maps a session-start failure to a run-preparation result. A NotSupported cause gives
 * NotSupported, and any other cause gives StartSessionFailed.
 */
using DPA.Plugin.Implementation;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public static class PrepareForRunResultEx
  {
    public static PreparationResult ToPreparationResult(this SessionStartException e)
    {
      SessionStartException.Cause c = e.GetCause();
      if (c == SessionStartException.Cause.NotSupported) return PreparationResult.NotSupported;
      return PreparationResult.StartSessionFailed;
    }
  }
}
