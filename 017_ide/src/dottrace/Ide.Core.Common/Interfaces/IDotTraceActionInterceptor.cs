using JetBrains.Common.Util.Shell.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    /// <summary>Told before a dotTrace action runs (InterceptableDotTraceAction), by priority.</summary>
    public interface IDotTraceActionInterceptor : IActionInterceptor
    {
    }
}
