// Stand-in for the marshallers of the platform's persistent maps (JetBrains.Util.PersistentMap): a marshaller writes a
// value to an UnsafeWriter and reads it back from an UnsafeReader.
using System;
using System.Collections.Generic;
using JetBrains.Serialization;

namespace JetBrains.Util.PersistentMap
{
  public interface IUnsafeMarshaller<T>
  {
    void Marshal(UnsafeWriter writer, T value);
    T Unmarshal(UnsafeReader reader);
  }

  public static class UnsafeMarshallers
  {
    public static readonly IUnsafeMarshaller<string> UnicodeStringMarshaller = Create<string>((writer, value) => writer.Write(value), reader => reader.ReadString());
    public static readonly IUnsafeMarshaller<int> IntMarshaller = Create<int>((writer, value) => writer.Write(value), reader => reader.ReadInt());
    public static readonly IUnsafeMarshaller<uint> UIntMarshaller = Create<uint>((writer, value) => writer.Write(value), reader => reader.ReadUInt());
    public static readonly IUnsafeMarshaller<long> LongMarshaller = Create<long>((writer, value) => writer.Write(value), reader => reader.ReadLong());

    /// <summary>The count, then each item.</summary>
    public static IUnsafeMarshaller<T[]> GetArrayMarshaller<T>(Func<UnsafeReader, T> unmarshal, Action<UnsafeWriter, T> marshal) =>
      Create<T[]>((writer, items) =>
      {
        writer.Write(items.Length);
        foreach (var item in items) marshal(writer, item);
      }, reader =>
      {
        var items = new T[reader.ReadInt()];
        for (var i = 0; i < items.Length; i++) items[i] = unmarshal(reader);
        return items;
      });

    /// <summary>The count, then each item; the collection is made for the count and filled.</summary>
    public static IUnsafeMarshaller<TCollection> GetCollectionMarshaller<T, TCollection>(IUnsafeMarshaller<T> itemMarshaller, Func<int, TCollection> create)
      where TCollection : ICollection<T> =>
      Create<TCollection>((writer, items) =>
      {
        writer.Write(items.Count);
        foreach (var item in items) itemMarshaller.Marshal(writer, item);
      }, reader =>
      {
        var count = reader.ReadInt();
        var items = create(count);
        for (var i = 0; i < count; i++) items.Add(itemMarshaller.Unmarshal(reader));
        return items;
      });

    private static IUnsafeMarshaller<T> Create<T>(Action<UnsafeWriter, T> marshal, Func<UnsafeReader, T> unmarshal) => new DelegateMarshaller<T>(marshal, unmarshal);

    private sealed class DelegateMarshaller<T> : IUnsafeMarshaller<T>
    {
      private readonly Action<UnsafeWriter, T> myMarshal;
      private readonly Func<UnsafeReader, T> myUnmarshal;

      public DelegateMarshaller(Action<UnsafeWriter, T> marshal, Func<UnsafeReader, T> unmarshal)
      {
        myMarshal = marshal;
        myUnmarshal = unmarshal;
      }

      public void Marshal(UnsafeWriter writer, T value) => myMarshal(writer, value);
      public T Unmarshal(UnsafeReader reader) => myUnmarshal(reader);
    }
  }
}
