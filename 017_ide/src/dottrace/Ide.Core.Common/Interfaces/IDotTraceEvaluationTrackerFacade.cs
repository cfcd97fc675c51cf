/*
 * Notifies a tracker that an entity was used; the call carries no data and returns nothing.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface IDotTraceEvaluationTrackerFacade
    {
        void FireEntityUsed();
    }
}
