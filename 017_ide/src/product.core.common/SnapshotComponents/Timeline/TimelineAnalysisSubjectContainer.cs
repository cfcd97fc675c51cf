/*
 * Supplies the analysis subject filter group for timeline snapshots, read once from the filtration
 * model descriptor when the component is created.
 */
using JetBrains.Common.Util;
using JetBrains.DotTrace.DataStructures.Filters;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters;
using JetBrains.DotTrace.Features.Timeline.Filtration.ModelDescriptor;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Timeline
{
  [SnapshotComponent]
  public class TimelineAnalysisSubjectContainer : AnalysisSubjectContainer 
  {
    public TimelineAnalysisSubjectContainer(IDataContainer<FiltrationModelDescriptor> descriptorContainer)
    {
      AnalysisSubjectGroup = descriptorContainer.Data.AnalysisSubjectGroup;
    }

    /// <summary>
    /// Getter-only, so a later replacement of the descriptor's data is not reflected here.
    /// </summary>
    public override FilterRadioGroup AnalysisSubjectGroup { get; }
  }
}
