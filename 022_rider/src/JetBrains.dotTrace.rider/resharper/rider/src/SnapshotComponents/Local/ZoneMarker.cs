/*
 * Zone marker making this namespace require the local-side zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell.Remoting.Zones;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ILocalSideZone>
  {
  }
}
