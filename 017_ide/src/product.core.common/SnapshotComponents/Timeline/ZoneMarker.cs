/*
 * Components in this namespace require the timeline snapshot zone to be present.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DotTrace.DalInterface.Zones;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Timeline
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ITimelineSnapshotZone>
  {
  }
}
