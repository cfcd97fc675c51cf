/*
 * Stores strings under StringId keys in a PersistentHashMapStorage that draws new ids from
 * IIdGenerator.NextStringId. Each string is wrapped in a StringStruct. It gives the storage
 * equality and hashing based on the text, and a marshaller that writes only the text.
 * PersistString passes a wrapped value to PersistIntern and returns the id and text the storage
 * reports; LoadString reads the text back by id.
 */
using System;
using DPA.Plugin.Dal.Storage.Impl.Marshallers;
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Serialization;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.PersistentMap;
      

namespace DPA.Plugin.Dal.Storage.Impl
{
  [UsedImplicitly]
  public class StringStorage : IStringStorage
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<StringStorage>();

    private readonly PersistentHashMapStorage<StringId, StringStruct> myStorage;

    public StringStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope, [NotNull] IIdGenerator idGenerator)
    {
      if (storageScope == null) throw new ArgumentNullException(nameof(storageScope));
      myStorage = new PersistentHashMapStorage<StringId, StringStruct>(lifetime, storageScope, "string",
        StringId.UnsafeMarshaller, StringStruct.StringStructUnsafeMarshaller.Instance, idGenerator.NextStringId);
    }

    public PersistedItem<StringId, string> PersistString(string value)
    {
      var res = myStorage.PersistIntern(new StringStruct(value));
      return new PersistedItem<StringId, string>(res.Id, res.Value.Data);
    }

    public string LoadString(StringId id)
    {
      return myStorage.Load(id).Data;
    }

#pragma warning disable CS0169
    public void LogStatistics()
    {
      ourLogger.Verbose("Stored {0} count: {1}", "String", myStorage.Count);
    }

    private readonly struct StringStruct
    {
      public StringStruct(string data)
      {
        Data = data;
      }

      public string Data { get; }
      
      public override string ToString() => Data;

      /// <summary>
      /// Equals and GetHashCode both depend only on Data, so equal strings always hash alike. The
      /// hash comes from HashEx.ComputeStringHash rather than from string.GetHashCode.
      /// </summary>
      public override int GetHashCode()
      {
        return HashEx.ComputeStringHash(Data);
      }

      public bool Equals(StringStruct other)
      {
        return Data == other.Data;
      }

      public override bool Equals(object obj)
      {
        if (obj is StringStruct stringStruct)
          return Equals(stringStruct);
        return false;
      }

      /// <summary>
      /// Only the text is written, so reading gives back a struct equal to the one that was
      /// written.
      /// </summary>
      public class StringStructUnsafeMarshaller : IUnsafeMarshaller<StringStruct>
      {
        public static readonly IUnsafeMarshaller<StringStruct> Instance = new StringStructUnsafeMarshaller();
        
        public void Marshal(UnsafeWriter writer, StringStruct value)
        {
          UnsafeMarshallers.UnicodeStringMarshaller.Marshal(writer, value.Data);
        }

        public StringStruct Unmarshal(UnsafeReader reader)
        {
          return new StringStruct(UnsafeMarshallers.UnicodeStringMarshaller.Unmarshal(reader));
        }
      }
    }
  }
}
