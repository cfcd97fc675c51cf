/*
 * Exposes a suspicion signal and an async processing state that is Processing or Ready.
 */
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using DPA.Plugin.Model.Runtime;

namespace DPA.Plugin.Interfaces {
  public interface ISuspicionFilterService
  {
    ISignal<Suspicion> OnSuspicion { get; }
    IAsyncDataProvider<ProcessingState> ProcessingState { get; }
  }
}
