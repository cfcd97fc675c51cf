/*
 * Marks the components in this namespace as requiring the PSI features implementation zone and the
 * C# language zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<PsiFeaturesImplZone>, IRequire<ILanguageCSharpZone>
  {
  }
}
