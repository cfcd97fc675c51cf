/*
 * Supplies a boolean controller that decides whether snapshot lists are filtered by solution.
 */
using JetBrains.Common.Util.DataPipes;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface IIdeIntegrationSolutionSettingsProvider
    {
        IDataController<bool> FilterSnapshotsBySolution { get; }
    }
}
