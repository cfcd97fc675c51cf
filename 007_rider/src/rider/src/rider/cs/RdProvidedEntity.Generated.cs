/*
 * Defines the base of a polymorphic hierarchy of provided entities, each carrying an integer
 * EntityId. It also defines an _Unknown fallback subtype and a concrete assembly subtype. Reads
 * through a base type's Read use polymorphic dispatch, which picks the registered reader for the
 * stored type id and otherwise uses the _Unknown reader. Both concrete subtypes here compare and
 * hash by all their fields, including EntityId, and write EntityId before their own fields.
 */
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  using System;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Collections;
  using JetBrains.Rd;
  using JetBrains.Rd.Base;
  using JetBrains.Rd.Impl;
  using JetBrains.Rd.Util;
  
  
  /// <summary>
  /// <p>Common abstract class for everything a type provider provides, known by its id</p>
  /// </summary>
  public abstract class RdProvidedEntity
  {
    /// <summary>
    /// Set once by subclass constructors, with no range check, so any int, including zero or a
    /// negative value, is accepted.
    /// </summary>
    public int EntityId {get; private set;}
    
    protected RdProvidedEntity (int entityId)
    {
      EntityId = entityId;
    }
    
    /// <summary>
    /// Dispatches on the type id stored with the value and reads with that type's registered
    /// serializer; type ids with no registered reader fall back to RdProvidedEntity_Unknown.Read,
    /// which keeps only the EntityId.
    /// </summary>
    public static CtxReadDelegate<RdProvidedEntity> Read = Polymorphic<RdProvidedEntity>.ReadAbstract(RdProvidedEntity_Unknown.Read);
    
    /// <summary>
    /// Writes the runtime type's id followed by its fields, so every concrete type written through
    /// this delegate must be registered, as RegisterDeclaredTypesSerializers does.
    /// </summary>
    public static CtxWriteDelegate<RdProvidedEntity> Write = Polymorphic<RdProvidedEntity>.Write;
  }
  
  /// <summary>
  /// Receives entities whose concrete type has no registered reader, and keeps only their EntityId.
  /// </summary>
  public sealed class RdProvidedEntity_Unknown : RdProvidedEntity
  {
    public RdProvidedEntity_Unknown(int entityId) : base(entityId)
    {
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdProvidedEntity_Unknown) obj);
    }
    
    public bool Equals(RdProvidedEntity_Unknown other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Only the id is compared, so two unknown entities with the same EntityId are equal whatever
      // type they were written as.
      return EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        var hash = 0;
        // For an EntityId of 42 this gives 0 * 31 + 42 = 42, since an int's hash is its own value.
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedEntity_Unknown (");
      using (printer.IndentCookie())
      {
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() //override
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdProvidedEntity_Unknown> Read = (ctx, reader) =>
    {
      var entityId = reader.ReadInt();
      return new RdProvidedEntity_Unknown(entityId);
    };
    
    public static CtxWriteDelegate<RdProvidedEntity_Unknown> Write = (ctx, writer, value) =>
    {
      writer.Write(value.EntityId);
    };
  }
  
  /// <summary>
  /// <p>Common abstract class for types, methods, constructors, properties, fields and events</p>
  /// </summary>
  public abstract class RdProvidedMemberInfo : RdProvidedEntity
  {
    /// <summary>
    /// May be null for any kind of member, because the constructor does not check it.
    /// </summary>
    [CanBeNull]
    public string Name {get; private set;}
    
    protected RdProvidedMemberInfo ([CanBeNull] string name, int entityId) : base(entityId)
    {
      Name = name;
    }
    
    /// <summary>
    /// Same dispatch as RdProvidedEntity.Read, but it falls back to
    /// RdProvidedMemberInfo_Unknown.Read for member types with no registered reader.
    /// </summary>
    public static CtxReadDelegate<RdProvidedMemberInfo> Read = Polymorphic<RdProvidedMemberInfo>.ReadAbstract(RdProvidedMemberInfo_Unknown.Read);
    
    public static CtxWriteDelegate<RdProvidedMemberInfo> Write = Polymorphic<RdProvidedMemberInfo>.Write;
  }
  
  /// <summary>
  /// <p>Describes an assembly of provided types</p>
  /// </summary>
  public sealed class RdProvidedAssembly : RdProvidedEntity
  {
    public string FullName {get; private set;}
    public RdProvidedAssembly(string fullName, int entityId) : base(entityId)
    {
      if (fullName == null) throw new ArgumentNullException("fullName");
      FullName = fullName;
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdProvidedAssembly) obj);
    }
    
    public bool Equals(RdProvidedAssembly other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Two assemblies are equal only when both the full name and the EntityId match.
      return FullName == other.FullName && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        var hash = 0;
        // For example, a FullName hash of h and an EntityId of 7 give h * 31 + 7, which wraps on
        // overflow.
        hash = (hash * 31) + FullName.GetHashCode();
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedAssembly (");
      using (printer.IndentCookie())
      {
        printer.Print("fullName = "); FullName.PrintEx(printer); printer.Println();
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() //override
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdProvidedAssembly> Read = (ctx, reader) =>
    {
      // On the wire EntityId comes before FullName, the reverse of the constructor's parameter
      // order, and Write below must keep the same order.
      var entityId = reader.ReadInt();
      var fullName = reader.ReadString();
      return new RdProvidedAssembly(fullName, entityId);
    };
    
    public static CtxWriteDelegate<RdProvidedAssembly> Write = (ctx, writer, value) =>
    {
      writer.Write(value.EntityId);
      writer.Write(value.FullName);
    };
  }
}
