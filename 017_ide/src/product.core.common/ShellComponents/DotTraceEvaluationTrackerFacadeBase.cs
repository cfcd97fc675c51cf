/*
 * Default shell-level evaluation tracker and action interceptor whose hooks do nothing, at
 * priority 0; the hooks are virtual so derived components can override them.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  [ShellComponent]
  public class DotTraceEvaluationTrackerFacadeBase : IDotTraceEvaluationTrackerFacade, IDotTraceActionInterceptor

  {
    public virtual void FireEntityUsed()
    {
      
    }

    public int Priority => 0;
    public virtual void DoBeforeExecute(System.Type actionType)
    {
      
    }
  }
}
