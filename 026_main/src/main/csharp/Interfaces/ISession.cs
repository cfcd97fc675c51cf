/*
 * Monitoring session with an id, info and module set. Start and Abort control it, and OnSuspicion
 * carries its suspicions. EvSessionFinished is a plain .NET event rather than a signal.
 */
using System;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces {
  public interface ISession {
    void Start();
    void Abort();
    ISessionModules Modules { get; }
    SessionId Id { get; }
    SessionInfo Info { get; }
    ISignal<Suspicion> OnSuspicion { get; }
    event Action EvSessionFinished;
  }
}
