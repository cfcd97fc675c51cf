/*
 * Converts stack frames, stack traces and session records between model objects and their storage
 * rows, keeping one in-memory instance per id in three maps. Persist methods return a model whose
 * Id is already set unchanged. Otherwise they first store its parts: methods and sequence points
 * through the metadata cache, strings through the string storage, and frames before the trace that
 * lists them. They then write the row and either return the instance already cached for the
 * returned id or cache a new one. Get methods check the map first; on a miss they load the row and
 * rebuild the model, and traces get their frames through the same frame cache.
 */
using System;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace DPA.Plugin.Implementation.Inspector.Inspections
{
  [UsedImplicitly]
  public class SuspicionCache : ISuspicionCache
  {
    [NotNull]
    private readonly IMetadataCache myMetadataCache;
    [NotNull]
    private readonly ISuspicionStorage mySuspicionStorage;
    [NotNull]
    private readonly IStringStorage myStringStorage;

    /// <summary>
    /// Holds one model instance per stored id. Both PersistStackFrame and GetStackFrame fill it, so
    /// a frame loaded for one trace is reused by later traces.
    /// </summary>
    private readonly ChunkHashMap<StackFrameId, StackFrame> myStackFrameCache =
      new ChunkHashMap<StackFrameId, StackFrame>();

    private readonly ChunkHashMap<StackTraceId, StackTrace> myStackTraceCache =
      new ChunkHashMap<StackTraceId, StackTrace>();

    private readonly ChunkHashMap<SessionId, SessionInfo> mySessionInfoCache =
      new ChunkHashMap<SessionId, SessionInfo>();

    public SuspicionCache([NotNull] IMetadataCache metadataCache, [NotNull] ISuspicionStorage suspicionStorage, [NotNull] IStringStorage stringStorage)
    {
      myMetadataCache = metadataCache;
      mySuspicionStorage = suspicionStorage;
      myStringStorage = stringStorage;
    }

    /// <summary>
    /// Read-through lookup. On a miss it calls load and adds the result, so an id is loaded once
    /// per cache instance. If load throws, nothing is added and the next call tries again.
    /// </summary>
    private static TModel Get<TId, TModel>(TId id, ChunkHashMap<TId, TModel> map, Func<TId, TModel> load)
      where TModel : class
    {
      if (map.TryGetValue(id, out var model))
        return model;

      model = load(id);
      map.Add(id, model);
      return model;
    }

    private StackFrame PersistStackFrame(StackFrame model)
    {
      // A non-empty id means the frame is already stored, so it is returned as given and is not
      // added to the cache.
      if (!model.Id.IsEmpty)
        return model;

      var method = myMetadataCache.PersistMethod(model.Method);
      var sequencePoint = model.SequencePoint == null ? null : myMetadataCache.PersistSequencePoint(model.SequencePoint);
      // A missing sequence point is written as SequencePointId.Empty, which LoadStackFrame turns
      // back into null.
      var frame = new Dal.StackFrame(method.Id, sequencePoint?.Id ?? SequencePointId.Empty, model.IlOffset);
      var id = mySuspicionStorage.StackFrames.Persist(frame);
      // If storage returns an id that is already cached, the cached instance is returned, so
      // callers share one object per id.
      if (myStackFrameCache.TryGetValue(id, out var newModel))
        return newModel;

      model = new StackFrame(id, method, sequencePoint, model.IlOffset);
      myStackFrameCache.Add(model.Id, model);
      return model;
    }

    private StackFrame GetStackFrame(StackFrameId id)
    {
      return Get(id, myStackFrameCache, LoadStackFrame);
    }

    
    private StackFrame LoadStackFrame(StackFrameId stackFrameId)
    {
      var dto = mySuspicionStorage.StackFrames.Load(stackFrameId);
      var stackFrame = new StackFrame(stackFrameId,
        myMetadataCache.GetMethod(dto.MethodId),
        dto.SequencePointId != SequencePointId.Empty ? myMetadataCache.GetSequencePoint(dto.SequencePointId) : null,
        dto.IlOffset);
      
      return stackFrame;
    }

    
    public StackTrace PersistStackTrace(StackTrace model)
    {
      if (!model.Id.IsEmpty)
        return model;

      // Null frames stay null here and are stored as StackFrameId.Empty. LoadStackTrace maps them
      // back to null, so frame positions are kept.
      var newStackFrames = new StackFrame[model.StackFrames.Length];
      for (int i = 0; i < model.StackFrames.Length; i++)
        if (model.StackFrames[i] != null)
          newStackFrames[i] = PersistStackFrame(model.StackFrames[i]);
      
      var newStackTrace = new Dal.StackTrace(Array.ConvertAll(newStackFrames, f => f?.Id ?? StackFrameId.Empty));
      var id = mySuspicionStorage.StackTraces.Persist(newStackTrace);
      if (myStackTraceCache.TryGetValue(id, out var newModel))
        return newModel;

      model = new StackTrace(id, newStackFrames);
      myStackTraceCache.Add(model.Id, model);
      return model;
    }

    
    public StackTrace GetStackTrace(StackTraceId id)
    {
      return Get(id, myStackTraceCache, LoadStackTrace);
    }

    
    private StackTrace LoadStackTrace(StackTraceId stackTraceId)
    {
      var dto = mySuspicionStorage.StackTraces.Load(stackTraceId);
      var frames = Array.ConvertAll(dto.StackFrames, f => f != StackFrameId.Empty ? GetStackFrame(f) : null);

      var stackTrace = new StackTrace(stackTraceId, frames);
      return stackTrace;
    }

    
    public SessionInfo PersistSession(SessionInfo model)
    {
      if (!model.Id.IsEmpty)
        return model;

      // A null or empty name is not sent to string storage; it is kept as StringId.Empty, which
      // LoadSessionInfo reads back as string.Empty. The path is always persisted, even when empty.
      var name = string.IsNullOrEmpty(model.Name) ? new Dal.Storage.Impl.Util.PersistedItem<StringId, string>(StringId.Empty, model.Name): myStringStorage.PersistString(model.Name);
      var path = myStringStorage.PersistString(model.Path);
      var dto = new Dal.SessionInfo(name.Id, path.Id, model.StartTimestamp);
      var id = mySuspicionStorage.Sessions.Persist(dto);
      if (mySessionInfoCache.TryGetValue(id, out var newModel))
        return newModel;

      model = new SessionInfo(id, name.Value, path.Value, model.StartTimestamp);
      mySessionInfoCache.Add(model.Id, model);
      return model;
    }

    
    public SessionInfo GetSession(SessionId id)
    {
      return Get(id, mySessionInfoCache, LoadSessionInfo);
    }

    
    private SessionInfo LoadSessionInfo(SessionId sessionId)
    {
      var dto = mySuspicionStorage.Sessions.Load(sessionId);
      var info = new SessionInfo(sessionId,
        dto.ProcessName == StringId.Empty ? string.Empty : myStringStorage.LoadString(dto.ProcessName),
        myStringStorage.LoadString(dto.ProcessPath),
        dto.StartTimestamp);
      
      return info;
    }
  }
}
