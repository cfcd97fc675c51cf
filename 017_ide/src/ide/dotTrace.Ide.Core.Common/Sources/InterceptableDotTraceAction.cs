/*
 * Empty abstract base that fixes the interceptor type of InterceptableAction to
 * IDotTraceActionInterceptor for dotTrace actions.
 */
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public abstract class InterceptableDotTraceAction  : InterceptableAction<IDotTraceActionInterceptor>
  {
  }
}
