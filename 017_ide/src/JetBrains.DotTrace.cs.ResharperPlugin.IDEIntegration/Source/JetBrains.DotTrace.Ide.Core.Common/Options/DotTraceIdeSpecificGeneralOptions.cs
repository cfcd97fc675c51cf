using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.DotTrace.Ide.Core.Common.Options
{
  [ShellComponent]
  public class DotTraceIdeSpecificGeneralOptions
  {
    public virtual void Append([NotNull] DotTraceIdeGeneralOptionsPage @this)
    {
      // override this method to customize
    }
  }
}
