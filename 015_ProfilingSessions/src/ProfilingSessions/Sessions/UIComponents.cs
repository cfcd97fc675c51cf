/*
 * An immutable pair of the launcher UI and the host UI, passed around together; a
 * default-constructed value leaves both null.
 */
using JetBrains.Annotations;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public struct UIComponents
  {
    public UIComponents([NotNull] ILauncherUI launcherUI, [NotNull] IHostUI hostUI)
    {
      LauncherUI = launcherUI;
      HostUI = hostUI;
    }

    [NotNull]
    public ILauncherUI LauncherUI { get; }


    [NotNull]
    public IHostUI HostUI { get; }
  }
}
