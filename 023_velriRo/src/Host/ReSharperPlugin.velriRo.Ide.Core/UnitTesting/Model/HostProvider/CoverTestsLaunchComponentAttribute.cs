using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider
{
  /// <summary>
  /// Types marked with this attribute are reported as used by code analysis.
  /// </summary>
  [MeansImplicitUse]
  public class CoverTestsLaunchComponentAttribute : PartAttribute
  {
  }
}
