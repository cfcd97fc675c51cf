/*
 * Reports whether profiling can start, both as an observable provider and as a direct query.
 */
using JetBrains.Common.Util.DataPipes;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface ICanStartProfiling
    {
        IDataProvider<bool> CanStartProvider { get; }
        bool CanStart();
    }
}
