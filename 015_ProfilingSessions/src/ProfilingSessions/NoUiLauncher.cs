/*
 * A launcher UI that shows nothing: its single shared instance returns the same null progress
 * indicator for every lifetime it is given.
 */
using JetBrains.Lifetimes;
using JetBrains.Application.Progress;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class NoUiLauncher : ILauncherUI
  {
    private readonly IProgressIndicator myProgress = NullProgressIndicator.Create();

    public static readonly ILauncherUI Instance = new NoUiLauncher();

    private NoUiLauncher()
    {
    }

    public IProgressIndicator GetProgressor(Lifetime lifetime)
    {
      return myProgress;
    }
  }
}
