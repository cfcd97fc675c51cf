/*
 * Output of one inspection: a signal carrying suspicions and an async provider of its processing
 * state, which is Processing or Ready.
 */
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation.Inspector.Inspections {
  public interface IInspection
  {
    ISignal<Suspicion> OnSuspicion { get; }
    IAsyncDataProvider<ProcessingState> ProcessingState { get; }
  }

  
}
