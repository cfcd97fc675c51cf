/*
 * Holds the sequence point ids applied as the current issues filter in a property bound to the
 * given lifetime. Apply activates the tool window first and then publishes the ids through
 * Applied, so anything subscribed to Applied sees each new filter.
 */
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model.Id;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using System.Collections.Generic;

namespace DPA.Plugin.Implementation
{
  public class FilterBySequencePoint
  {
    private readonly IToolWindowActivator myToolWindowActivator;

    public FilterBySequencePoint(Lifetime lifetime, IToolWindowActivator toolWindowActivator)
    {
      myToolWindowActivator = toolWindowActivator;

      Applied = new Property<IEnumerable<SequencePointId>>(lifetime, "DPA Issues Filter");
    }

    public IProperty<IEnumerable<SequencePointId>> Applied { get; }

    public void Apply(IEnumerable<SequencePointId> sequencePointIds)
    {
      // The tool window is activated before the value changes, so subscribers to Applied get the
      // new ids with the window already active.
      myToolWindowActivator.Activate();
      Applied.Value = sequencePointIds;
    }
  }
}
