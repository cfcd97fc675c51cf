using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
  /// <summary>
  /// These actions load only when the unit testing, local-side and dotTrace zones are all present.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker :
    IRequire<IDotCommonUnitTestingZone>,
    IRequire<ILocalSideZone>,
    // for some time control kind provider required this zone. 
    IRequire<IDotTraceZone>;
}
