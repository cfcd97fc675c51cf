/*
 * Tracks the runtime modules of a session in an observable dictionary keyed by a 64-bit unsigned
 * integer, together with a signal carrying runtime modules.
 */
using System;
using DPA.Plugin.Metadata;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces {
  public interface ISessionModules {
    IDictionaryEvents<UInt64, RuntimeModule> Modules { get; }
    ISignal<RuntimeModule> OnRuntimeModule { get; }
  }
}
