/*
 * Components in this namespace require the PSI features implementation zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Psi
{
    [ZoneMarker]
    public class ZoneMarker :IRequire<PsiFeaturesImplZone>
    {
    }
}
