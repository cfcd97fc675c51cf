/*
 * Hands out increasing long ids for thirteen entity kinds, one counter per kind, all kept in a
 * single persisted map named "IdGenerator" and keyed by counter name. At startup each counter
 * jumps ahead, past anything it could have handed out in an earlier run. It then writes its value
 * at once, again each time the value reaches a multiple of 1000, and once more when the lifetime
 * ends. A run that stops without that last write loses only the ids after the last multiple of
 * 1000, and the startup jump puts all new ids beyond those.
 */
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Lifetimes;
using JetBrains.Util.PersistentMap;
      

namespace DPA.Plugin.Dal.Storage.Impl
{
  [UsedImplicitly]
  public class IdGenerator : IIdGenerator
  {
    private readonly Id myLastStringId;
    private readonly Id myLastModuleId;
    private readonly Id myLastMethodId;
    private readonly Id myLastDocumentId;
    private readonly Id myLastMethodNamePartsId;
    private readonly Id myLastSequencePointId;
    private readonly Id myLastSessionId;
    private readonly Id myLastStackFrameId;
    private readonly Id myLastStackTraceId;
    private readonly Id myLastSuspicionId;
    private readonly Id myLastIssueId;
    private readonly Id myLastModuleInstanceId;
    private readonly Id myLastMethodInstanceId;

    public IdGenerator(Lifetime lifetime, [NotNull] IStorageScope storageScope)
    {
      // have to introduce a gap between starting ids and id for next block,
      // and move next block even if shutdown happened before allocation was used at all
      var storage = storageScope.GetMap("IdGenerator", UnsafeMarshallers.UnicodeStringMarshaller, UnsafeMarshallers.LongMarshaller);
      myLastStringId = new Id(lifetime, "StringId", storage);
      myLastModuleId = new Id(lifetime, "ModuleId", storage);
      myLastMethodId = new Id(lifetime, "MethodId", storage);
      myLastDocumentId = new Id(lifetime, "DocumentId", storage);
      myLastMethodNamePartsId = new Id(lifetime, "MethodNamePartsId", storage);
      myLastSequencePointId = new Id(lifetime, "SequencePointId", storage);
      myLastSessionId = new Id(lifetime, "SessionId", storage);
      myLastStackFrameId = new Id(lifetime, "StackFrameId", storage);
      myLastStackTraceId = new Id(lifetime, "StackTraceId", storage);
      // The stored key for suspicion ids is "OccurrenceId". These strings are the persisted keys,
      // so changing one makes that counter start from its default instead of from its saved value.
      myLastSuspicionId = new Id(lifetime, "OccurrenceId", storage);
      myLastIssueId = new Id(lifetime, "IssueId", storage);
      myLastModuleInstanceId = new Id(lifetime, "ModuleInstanceId", storage);
      myLastMethodInstanceId = new Id(lifetime, "MethodInstanceId", storage);
    }

    public StringId NextStringId()
    {
      return new StringId(myLastStringId.GetNextId());
    }

    public ModuleId NextModuleId()
    {
      return new ModuleId(myLastModuleId.GetNextId());
    }

    public MethodId NextMethodId()
    {
      return new MethodId(myLastMethodId.GetNextId());
    }

    public DocumentId NextDocumentId()
    {
      return new DocumentId(myLastDocumentId.GetNextId());
    }

    public MethodNamePartsId NextMethodNamePartsId()
    {
      return new MethodNamePartsId(myLastMethodNamePartsId.GetNextId());
    }

    public SequencePointId NextSequencePointId()
    {
      return new SequencePointId(myLastSequencePointId.GetNextId());
    }

    public SessionId NextSessionId()
    {
      return new SessionId(myLastSessionId.GetNextId());
    }

    public StackFrameId NextStackFrameId()
    {
      return new StackFrameId(myLastStackFrameId.GetNextId());
    }

    public StackTraceId NextStackTraceId()
    {
      return new StackTraceId(myLastStackTraceId.GetNextId());
    }

    public OccurrenceId NextSuspicionId()
    {
      return new OccurrenceId(myLastSuspicionId.GetNextId());
    }

    public IssueId NextIssueId()
    {
      return new IssueId(myLastIssueId.GetNextId());
    }

    public ModuleInstanceId NextModuleInstanceId()
    {
      return new ModuleInstanceId(myLastModuleInstanceId.GetNextId());
    }

    public MethodInstanceId NextMethodInstanceId()
    {
      return new MethodInstanceId(myLastMethodInstanceId.GetNextId());
    }

    private class Id
    {
      /// <summary>
      /// Counter values are written only when they reach a multiple of this period, and startup
      /// rounds the saved value up by two periods.
      /// </summary>
      private const int WritePeriod = 1000;

      private readonly string myName;
      private readonly IPersistentSortedMap<string, long> myStorage;

      private long myValue;

      public Id(Lifetime lifetime, [NotNull] string name, [NotNull] IPersistentSortedMap<string, long> storage)
      {
        myName = name;
        myStorage = storage;

        var startingValue = myStorage.TryGetValue(name, out var loadedId) ? loadedId : 0;
        // Example: a saved 5000 can come from a run that handed out ids up to 5999 and then
        // stopped without its termination write. It gives (5 + 2) * 1000 = 7000, so the next id is
        // 7001. With nothing saved the start is 2000 and the first id is 2001.
        myValue = (startingValue / WritePeriod + 2) * WritePeriod;

        Store();
        // On termination the exact current value is saved, and the next startup rounds that value
        // up in the same way.
        lifetime.OnTermination(Store);
      }

      private void Store()
      {
        myStorage[myName] = myValue;
      }

      public long GetNextId()
      {
        myValue++;
        // The write happens after the increment, so the saved 8000 is an id that was already
        // returned; the next startup still begins two periods above it.
        if (myValue % WritePeriod == 0) Store();
        return myValue;
      }
    }
  }
}
