/*
 * Holds an editable assembly, class and method mask for one coverage filter. Each is an observable
 * property that starts at "*" and is bound to the given lifetime.
 */
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  public class CoverageFilterData
  {
    public CoverageFilterData(Lifetime lifetime)
    {
      // Each property's name combines the class and member names, for example
      // "CoverageFilterData.AssemblyName".
      AssemblyName = new Property<string>(lifetime, nameof(CoverageFilterData) + '.' + nameof(AssemblyName), "*");
      ClassName = new Property<string>(lifetime, nameof(CoverageFilterData) + '.' + nameof(ClassName), "*");
      MethodName = new Property<string>(lifetime, nameof(CoverageFilterData) + '.' + nameof(MethodName), "*");
    }

    public IProperty<string> AssemblyName { get; }
    public IProperty<string> ClassName { get; }
    public IProperty<string> MethodName { get; }
  }
}
