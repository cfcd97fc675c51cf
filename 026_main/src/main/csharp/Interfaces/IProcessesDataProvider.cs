/*
 * Offers a StartProcessing call and signals carrying process start and process stop records.
 */
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces {
  public interface IProcessesDataProvider {
    void StartProcessing(
    );
    ISignal<ProcessStart> OnProcessStart { get; }
    ISignal<ProcessStop> OnProcessStop { get; }
  }
}
