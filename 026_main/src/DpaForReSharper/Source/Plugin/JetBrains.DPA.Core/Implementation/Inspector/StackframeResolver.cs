/*
 * Resolves instruction pointers to runtime stack frames. It gathers three kinds of events that can
 * arrive in any order: method loads, method offset tables and runtime modules. Each method id gets
 * a PartialMethodData holding whatever has arrived. Once a load and its module are both known,
 * UpdateMethod builds the RuntimeMethod, applies any offsets that came first and records its
 * address range in the interval map. Results of Resolve, including null, are cached per address,
 * and later events evict the entries they could change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Metadata;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.Inspector
{
  public class StackframeResolver : IStackframeResolver
  {
    /// <summary>
    /// Holds whatever has arrived for one method id: the load event, offsets received before the
    /// method could be built, and the built method.
    /// </summary>
    private class PartialMethodData
    {
      [CanBeNull] public MethodLoad MethodLoad;
      [CanBeNull] public RuntimeMethod Method;
      [CanBeNull] public RuntimeModule Module;
      [CanBeNull] public Tuple<int[], int[]> Offsets;
    }

    [NotNull] private readonly ISessionModules mySessionModules;

    private readonly Dictionary<ulong, PartialMethodData> myMethods =
      new Dictionary<ulong, PartialMethodData>();

    private readonly IntervalMap<RuntimeMethod> myIntervalMap =
      new IntervalMap<RuntimeMethod>();

    /// <summary>
    /// Null results are cached too, so an unknown address is not searched again until an event
    /// evicts it.
    /// </summary>
    private readonly Dictionary<ulong, RuntimeStackFrame> myStackFramesCache =
      new Dictionary<ulong, RuntimeStackFrame>();

    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(StackframeResolver));

    public StackframeResolver(Lifetime lifetime, [NotNull] IStreamingDataProvider streamingDataProvider, [NotNull] ISessionModules sessionModules)
    {
      mySessionModules = sessionModules;
      streamingDataProvider.OnMethodLoad.Advise(lifetime, OnMethodLoad);
      streamingDataProvider.OnMethodOffsets.Advise(lifetime, OnMethodOffsets);
      mySessionModules.OnRuntimeModule.Advise(lifetime, OnRuntimeModule);
    }

    public RuntimeStackFrame Resolve(ulong instructionPointer)
    {
      if (myStackFramesCache.TryGetValue(instructionPointer, out var stackFrame))
        return stackFrame;

      // The native offset is the distance from the interval's start; for example, start 1000 and
      // pointer 1040 give offset 40.
      var runtimeMethod = myIntervalMap.TryGetInterval(instructionPointer, out var interval)
        ? interval.Value.GetStackFrame((int) (instructionPointer - interval.Start))
        : null;
      myStackFramesCache.Add(instructionPointer, runtimeMethod);
      return runtimeMethod;
    }

    private void OnRuntimeModule([NotNull] RuntimeModule module)
    {
      ourLogger.Trace("OnRuntimeModule id:{0} from {1}", module.Module.Id, module.Path);
      foreach (var pair in myMethods)
      {
        // Only loads still waiting for this module, that is entries with no method built yet, are
        // completed here.
        if (pair.Value.Method == null && pair.Value.MethodLoad?.ModuleId == module.NativeId)
          UpdateMethod(pair.Value.MethodLoad, module);
      }
    }

    private void OnMethodOffsets(MethodOffsets methodOffsets)
    {
      if (!myMethods.TryGetValue(methodOffsets.MethodId, out var info))
        myMethods.Add(methodOffsets.MethodId, info = new PartialMethodData());

      // Offsets that arrive after the method was built are applied directly. Frames already cached
      // for that method were computed without them, so they are evicted; ToList is needed because
      // a Dictionary cannot change while it is being enumerated.
      if (info.Method != null)
      {
        info.Method.SetOffsets(methodOffsets.IlOffsets, methodOffsets.NativeOffsets);
        foreach (var address in myStackFramesCache.Where(pair => pair.Value?.Method == info.Method).Select(pair => pair.Key).ToList())
          myStackFramesCache.Remove(address);
        return;
      }

      info.Offsets = new Tuple<int[], int[]>(methodOffsets.IlOffsets, methodOffsets.NativeOffsets);
    }

    
    private void OnMethodLoad([NotNull] MethodLoad methodLoad)
    {
      ourLogger.Trace("OnMethodLoad id:{0} moduleId:{1} at {2} {3}.{4}",
        methodLoad.Id,
        methodLoad.ModuleId, methodLoad.StartAddress,
        methodLoad.NamespaceAndType, methodLoad.Name);

      if (!mySessionModules.Modules.TryGetValue(methodLoad.ModuleId, out var metadataModule))
      {
        // The module is not known yet, so the load is kept until OnRuntimeModule sees a module
        // with this id.
        myMethods.GetOrCreateValue(methodLoad.Id, () => new PartialMethodData()).MethodLoad = methodLoad;
        return;
      }

      UpdateMethod(methodLoad, metadataModule);
    }

    private void UpdateMethod([NotNull] MethodLoad methodLoad, [NotNull] RuntimeModule metadataModule)
    {
      RuntimeMethod method = new RuntimeMethod(methodLoad, metadataModule);
      var info = myMethods.GetOrCreateValue(methodLoad.Id, () => new PartialMethodData());
      info.Method = method;
      if (info.Offsets != null)
        info.Method.SetOffsets(info.Offsets.Item1, info.Offsets.Item2);

      // The end is inclusive: start 1000 with size 64 covers 1000..1063. Cached answers in that
      // range, including nulls, are then evicted so they resolve against the new method.
      myIntervalMap.Insert(methodLoad.StartAddress, methodLoad.StartAddress + methodLoad.Size - 1, method);
      foreach (var address in myStackFramesCache.Keys.Where(address => address >= methodLoad.StartAddress && address < methodLoad.StartAddress + methodLoad.Size).ToList())
        myStackFramesCache.Remove(address);
    }
  }
}
