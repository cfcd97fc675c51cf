/*
 * Publishes the unit-test coverage data directory as a named directory entry in the current
 * solution's diagnostics model when the solution component is created. The same title constant
 * serves as both the map key and the entry's id.
 */
#nullable enable

using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;

namespace JetBrains.velriRo.RiderPlugin.Backend.Diagnostics
{
    [SolutionComponent]
    internal class RiderVelriRoSpecialPathsProvider
    {
        private const string UnitTestsCoverageDirTitle = "UnitTestsCoverageDir";
        
        public RiderVelriRoSpecialPathsProvider(SolutionModel solutionModel, ISolutionCoverageDataLocationProvider solutionCoverageDataLocationProvider)
        {
            var specialPaths = solutionModel
                .GetCurrentSolution().GetDiagnosticsModel()
                .SpecialPaths;
            
            // The path is resolved once, at construction, and stored as a string; this code does
            // not update it afterwards.
            specialPaths[UnitTestsCoverageDirTitle] = new RdSpecialPath(
                UnitTestsCoverageDirTitle,
                "Unit Tests Coverage directory",
                solutionCoverageDataLocationProvider.GetDirectory().ToString(),
                RdSpecialPathKind.Directory);
        }
    }
}
