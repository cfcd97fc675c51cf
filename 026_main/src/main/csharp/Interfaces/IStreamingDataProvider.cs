/*
 * Exposes StartProcessing and one signal per record kind: session header, module load, method
 * load, method offsets and compound allocation ticks. Parameterless signals mark the end of
 * rundown and the end of streaming.
 */
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces {
  public interface IStreamingDataProvider {
    void StartProcessing();
    ISimpleSignal StreamingFinished { get; }
    ISimpleSignal RundownFinished { get; }

    ISignal<SessionHeader> OnSessionHeader { get; }
    ISignal<ModuleLoad> OnModuleLoad { get; }
    ISignal<MethodLoad> OnMethodLoad { get; }
    ISignal<MethodOffsets> OnMethodOffsets { get; }
    ISignal<CompoundAllocationTick> OnCompoundAllocationTick { get; }
  }
}
