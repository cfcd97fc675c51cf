/*
 * Zone marker making this namespace require the timeline snapshot zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DotTrace.DalInterface.Zones;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Timeline
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ITimelineSnapshotZone>
  {
  }
}
