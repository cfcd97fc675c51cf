/*
 * Lets callers turn on or off whether profiling is allowed to start.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface ICanStartProfilingFacade
    {
        void SetCanStart(bool enabled);
    }
}
