using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.DotTrace.Ide.Core.Common.Options
{
  [ShellComponent]
  public class DotTraceIdeSpecificGeneralOptions
  {
    /// <summary>
    /// Called at the end of the general page constructor, so anything added here appears below the
    /// built-in controls.
    /// </summary>
    public virtual void Append([NotNull] DotTraceIdeGeneralOptionsPage @this)
    {
      // override this method to customize
    }

    /// <summary>The profiler distribution to use; null for the one that comes with the IDE.</summary>
    public virtual JetBrains.DotTrace.Ide.Core.Common.Models.ProfilerLocationInfo? ProfilerDistributionPath => null;
  }
}
