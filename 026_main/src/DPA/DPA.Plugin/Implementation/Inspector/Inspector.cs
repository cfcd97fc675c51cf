/*
 * Combines a set of inspections into one inspector. Their suspicion signals are forwarded to a
 * single OnSuspicion signal. Their processing states are folded into one state that is Ready only
 * while the starting state and every inspection report Ready. All subscriptions are made in the
 * constructor, so only the inspections in the collection at that time are observed.
 */
using System;
using System.Collections.Generic;
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation.Inspector
{
  [UsedImplicitly]
  public class Inspector : IInspector
  {
    public Inspector(Lifetime lifetime, SessionId sessionId, IAsyncDataControllerGroup asyncDataControllerGroup, [NotNull] ICollection<IInspection> inspections)
    {
      if (inspections == null) throw new ArgumentNullException(nameof(inspections));
      IAsyncDataProvider<ProcessingState> processingState = DataProviders.CreateAsync(Interfaces.ProcessingState.Ready, asyncDataControllerGroup);
      foreach (var inspection in inspections)
      {
        // Folds pairwise: any non-Ready input makes the combined value Processing. With no
        // inspections the result is the initial Ready provider.
        processingState = processingState.Combine(inspection.ProcessingState, (state1, state2) => (state1 == Interfaces.ProcessingState.Ready) && (state2 == Interfaces.ProcessingState.Ready) ? Interfaces.ProcessingState.Ready : Interfaces.ProcessingState.Processing);
        inspection.OnSuspicion.Advise(lifetime, OnInspectionSuspicion);
      }

      ProcessingState = processingState;
    }

    public IAsyncDataProvider<ProcessingState> ProcessingState { get; }

    public ISignal<Suspicion> OnSuspicion { get; } = new Signal<Suspicion>(nameof(OnSuspicion));

    private void OnInspectionSuspicion(Suspicion suspicion)
    {
      OnSuspicion.Fire(suspicion);
    }
  }
}
