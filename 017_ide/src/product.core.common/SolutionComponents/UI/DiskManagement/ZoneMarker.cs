/*
 * Components in this namespace require the text controls zone to be available.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.TextControl;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Ui.DiskManagement
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<ITextControlsZone>
    {
    }
}
