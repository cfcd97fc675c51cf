// Stand-in for Rd serialization (JetBrains.Rd, JetBrains.Rd.Impl): value readers and writers, and the polymorphic
// registry that writes a value's type id before it, so that the reading side finds the matching reader; a registrar
// may add the types it knows.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Rd.Reflection;
using JetBrains.Serialization;

namespace JetBrains.Rd
{
  public delegate T CtxReadDelegate<out T>(SerializationCtx ctx, UnsafeReader reader);

  public delegate void CtxWriteDelegate<in T>(SerializationCtx ctx, UnsafeWriter writer, T value);

  public readonly struct SerializationCtx
  {
    public SerializationCtx(ISerializers serializers) { Serializers = serializers; }

    public ISerializers Serializers { get; }
  }

  public interface ISerializers
  {
    void Register<T>(CtxReadDelegate<T> reader, CtxWriteDelegate<T> writer);
    void RegisterToplevelOnce(Type toplevelType, Action<ISerializers> registerDeclaredTypesSerializers);
    T Read<T>(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> unknownInstanceReader);
    void Write<T>(SerializationCtx ctx, UnsafeWriter writer, T value);
  }
}

namespace JetBrains.Rd.Impl
{
  public class Serializers : ISerializers
  {
    public static readonly CtxReadDelegate<bool> ReadBool = (ctx, reader) => reader.ReadBool();
    public static readonly CtxWriteDelegate<bool> WriteBool = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<int> ReadInt = (ctx, reader) => reader.ReadInt();
    public static readonly CtxWriteDelegate<int> WriteInt = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<long> ReadLong = (ctx, reader) => reader.ReadLong();
    public static readonly CtxWriteDelegate<long> WriteLong = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<string> ReadString = (ctx, reader) => reader.ReadString();
    public static readonly CtxWriteDelegate<string> WriteString = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<int[]> ReadIntArray = ReadInt.Array();
    public static readonly CtxWriteDelegate<int[]> WriteIntArray = WriteInt.Array();
    public static readonly CtxReadDelegate<byte[]> ReadByteArray = (ctx, reader) => reader.ReadByteArray();
    public static readonly CtxWriteDelegate<byte[]> WriteByteArray = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<Unit> ReadVoid = (ctx, reader) => Unit.Instance;
    public static readonly CtxWriteDelegate<Unit> WriteVoid = (ctx, writer, value) => { };

    private readonly Dictionary<long, Func<SerializationCtx, UnsafeReader, object>> myReaders =
      new Dictionary<long, Func<SerializationCtx, UnsafeReader, object>>();
    private readonly Dictionary<Type, Action<SerializationCtx, UnsafeWriter, object>> myWriters =
      new Dictionary<Type, Action<SerializationCtx, UnsafeWriter, object>>();
    private readonly HashSet<Type> myToplevels = new HashSet<Type>();

    public Serializers() { }
    public Serializers(Lifetime lifetime, TaskScheduler scheduler) { }

    /// <summary>Serializers that also hold the types the registrar registers.</summary>
    public Serializers(Lifetime lifetime, TaskScheduler scheduler, ITypesRegistrar registrar) => registrar.RegisterTypes(this);

    /// <summary>The id a type is written under: both sides compute it from the type's name alone.</summary>
    private static long TypeId(Type type) => RdId.Nil.Mix(type.Name).Value;

    public void Register<T>(CtxReadDelegate<T> reader, CtxWriteDelegate<T> writer)
    {
      lock (myReaders)
      {
        myReaders[TypeId(typeof(T))] = (ctx, r) => reader(ctx, r);
        myWriters[typeof(T)] = (ctx, w, value) => writer(ctx, w, (T) value);
      }
    }

    public void RegisterToplevelOnce(Type toplevelType, Action<ISerializers> registerDeclaredTypesSerializers)
    {
      lock (myReaders)
        if (!myToplevels.Add(toplevelType)) return;
      registerDeclaredTypesSerializers(this);
    }

    /// <summary>Type id (0 for null), then the value's bytes, length first.</summary>
    public void Write<T>(SerializationCtx ctx, UnsafeWriter writer, T value)
    {
      if (value == null)
      {
        writer.Write(0L);
        return;
      }
      var type = value.GetType();
      Action<SerializationCtx, UnsafeWriter, object> write;
      lock (myReaders)
        if (!myWriters.TryGetValue(type, out write))
          throw new InvalidOperationException($"Type {type.Name} is not registered in the serializers");
      var payload = new UnsafeWriter();
      write(ctx, payload, value);
      writer.Write(TypeId(type));
      writer.Write(payload.ToArray());
    }

    /// <summary>A type id that is not registered here is read by the unknown-instance reader.</summary>
    public T Read<T>(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> unknownInstanceReader)
    {
      var typeId = reader.ReadLong();
      if (typeId == 0) return default(T);
      var payload = new UnsafeReader(reader.ReadByteArray());
      Func<SerializationCtx, UnsafeReader, object> read;
      lock (myReaders)
        myReaders.TryGetValue(typeId, out read);
      if (read != null) return (T) read(ctx, payload);
      if (unknownInstanceReader == null) throw new InvalidOperationException($"No reader for type id {typeId}");
      return unknownInstanceReader(ctx, payload);
    }
  }

  public static class SerializersEx
  {
    /// <summary>Length, then the items.</summary>
    public static CtxReadDelegate<T[]> Array<T>(this CtxReadDelegate<T> inner) => (ctx, reader) =>
    {
      var array = new T[reader.ReadInt()];
      for (var i = 0; i < array.Length; i++) array[i] = inner(ctx, reader);
      return array;
    };

    public static CtxWriteDelegate<T[]> Array<T>(this CtxWriteDelegate<T> inner) => (ctx, writer, value) =>
    {
      writer.Write(value.Length);
      foreach (var item in value) inner(ctx, writer, item);
    };

    public static CtxReadDelegate<List<T>> List<T>(CtxReadDelegate<T> inner) => (ctx, reader) => new List<T>(inner.Array()(ctx, reader));

    public static CtxWriteDelegate<List<T>> List<T>(CtxWriteDelegate<T> inner) => (ctx, writer, value) => inner.Array()(ctx, writer, value.ToArray());

    /// <summary>Whether there is a value, then the value.</summary>
    public static CtxReadDelegate<T> NullableClass<T>(this CtxReadDelegate<T> inner) where T : class =>
      (ctx, reader) => reader.ReadBool() ? inner(ctx, reader) : null;

    public static CtxWriteDelegate<T> NullableClass<T>(this CtxWriteDelegate<T> inner) where T : class =>
      (ctx, writer, value) =>
      {
        writer.Write(value != null);
        if (value != null) inner(ctx, writer, value);
      };
  }

  /// <summary>Values of an abstract type, written with the registered serializer of their concrete type.</summary>
  public static class Polymorphic<T>
  {
    public static readonly CtxWriteDelegate<T> Write = (ctx, writer, value) => ctx.Serializers.Write(ctx, writer, value);

    public static CtxReadDelegate<T> ReadAbstract(CtxReadDelegate<T> unknownInstanceReader) =>
      (ctx, reader) => ctx.Serializers.Read(ctx, reader, unknownInstanceReader);
  }
}
