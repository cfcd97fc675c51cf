/*
 * Supplies Rider's IDE-specific general options: the constructor records whether the product runs
 * in internal mode, and the profiler distribution path is reported as null.
 */
using JetBrains.Application;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.DotTrace.Ide.Core.Common.Models;
using JetBrains.DotTrace.Ide.Core.Common.Options;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class DotTraceRiderSpecificGeneralOptions : DotTraceIdeSpecificGeneralOptions
  {
    private readonly bool myIsInternal;

    public DotTraceRiderSpecificGeneralOptions(ProductConfigurations configurations) {
      myIsInternal = configurations.IsInternalMode();
    }

    public override ProfilerLocationInfo? ProfilerDistributionPath => null;
  }
}
