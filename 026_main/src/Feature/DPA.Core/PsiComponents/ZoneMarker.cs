/*
 * Zone marker making the components in this namespace require the DPA, daemon, code editing, PSI
 * features and C# language zones, so they load only when all are active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Feature.Services;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Resources.Shell;

namespace DPA.Plugin.PsiComponents {
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDpaZone>, IRequire<DaemonZone>, IRequire<ICodeEditingZone>,
                            IRequire<PsiFeaturesImplZone>, IRequire<ILanguageCSharpZone> {
  }
}
