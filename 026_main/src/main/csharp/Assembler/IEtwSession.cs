/*
 * Extends ISession with its detacher, disable monitor, streaming storage and streaming data
 * provider, so callers reach all of them through the session.
 */
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.Etw;
using DPA.Plugin.Interfaces;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Assembler {
  public interface IEtwSession : ISession {
    IDetacher Detacher { get; }
    IDisableMonitor DisableMonitor { get; }

    IStreamingStorage StreamingStorage { get; }
    IStreamingDataProvider StreamingDataProvider { get; }
  }

}
