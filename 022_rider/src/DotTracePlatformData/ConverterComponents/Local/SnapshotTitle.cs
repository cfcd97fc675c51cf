/*
 * Appends " (processing)" to a snapshot tab title and restores the original title when the
 * component's lifetime ends. ZoneMarker ties these components to the local side zone through
 * IRequire.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Ide.Rider.ConverterComponents.Local
{
  [SnapshotConvertorComponent]
  public class SnapshotTitle : ISnapshotTabName
  {
    private readonly Lifetime myLifetime;

    public SnapshotTitle(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    public void AlterTitle(string currentTitle, System.Action<string> modifyTitle)
    {
      modifyTitle(currentTitle + " (processing)");
      // modifyTitle is called twice: once now, and once on termination with the title that was
      // passed in.
      myLifetime.OnTermination(() => modifyTitle(currentTitle));
    }
  }

  [ZoneMarker]
  public class ZoneMarker : IRequire<ILocalSideZone> {}
}
