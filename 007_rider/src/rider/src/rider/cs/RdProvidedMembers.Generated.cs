/*
 * Carries descriptions of provided types and of their constructors, properties, fields and events
 * as values for an Rd connection, with setters private to each class. Each class adds its own
 * fields to the Name and EntityId that its base receives, and keeps links such as BaseType,
 * DeclaringType and Assembly as plain ints rather than objects. A static Read delegate rebuilds a
 * value from the wire and a Write delegate emits it. The two must visit the same fields in the
 * same order, which puts Name and EntityId first for the member infos and last for the
 * constructor. Equals, GetHashCode and Print each walk the full field set, so a field added to a
 * class must be added to each of them and to Read and Write.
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
  /// <p>Describes a provided type</p>
  /// </summary>
  public sealed class RdOutOfProcessProvidedType : RdProvidedMemberInfo
  {
    public string FullName {get; private set;}
    public string Namespace {get; private set;}
    /// <summary>
    /// BaseType, DeclaringType and Assembly are plain ints, so equality, hashing and printing deal
    /// only with the numbers, not with anything they may point to.
    /// </summary>
    public int BaseType {get; private set;}
    public int DeclaringType {get; private set;}
    public int Assembly {get; private set;}
    /// <summary>
    /// Takes name and entityId last and hands them to the base, while Read and Write put them first
    /// on the wire. Read passes its locals back in this parameter order, so a reordering here must
    /// be matched there.
    /// </summary>
    public RdOutOfProcessProvidedType([CanBeNull] string fullName, [CanBeNull] string @namespace, int baseType, int declaringType, int assembly, [CanBeNull] string name, int entityId) : base(name, entityId)
    {
      FullName = fullName;
      Namespace = @namespace;
      BaseType = baseType;
      DeclaringType = declaringType;
      Assembly = assembly;
    }
    
    /// <summary>
    /// Accepts only an object whose runtime type is exactly this one, then defers to the typed
    /// Equals; null and any other type give false.
    /// </summary>
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdOutOfProcessProvidedType) obj);
    }
    
    public bool Equals(RdOutOfProcessProvidedType other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Strings go through the static object.Equals, so two nulls count as equal and otherwise the
      // strings compare by value; every int must match exactly.
      return Equals(FullName, other.FullName) && Equals(Namespace, other.Namespace) && BaseType == other.BaseType && DeclaringType == other.DeclaringType && Assembly == other.Assembly && Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        // Folds the fields in Equals order as hash*31 + field hash, with a null string adding 0;
        // unchecked lets the products wrap instead of throwing. Example: all strings null,
        // BaseType 1 and the other ints 0 gives 1, then 31, 961, 29791 and finally 923521.
        var hash = 0;
        hash = (hash * 31) + (FullName != null ? FullName.GetHashCode() : 0);
        hash = (hash * 31) + (Namespace != null ? Namespace.GetHashCode() : 0);
        hash = (hash * 31) + BaseType.GetHashCode();
        hash = (hash * 31) + DeclaringType.GetHashCode();
        hash = (hash * 31) + Assembly.GetHashCode();
        hash = (hash * 31) + (Name != null ? Name.GetHashCode() : 0);
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdOutOfProcessProvidedType (");
      // The using block ends the indent even if a PrintEx call throws, so an exception does not
      // leave the printer indented.
      using (printer.IndentCookie())
      {
        printer.Print("fullName = "); FullName.PrintEx(printer); printer.Println();
        printer.Print("namespace = "); Namespace.PrintEx(printer); printer.Println();
        printer.Print("baseType = "); BaseType.PrintEx(printer); printer.Println();
        printer.Print("declaringType = "); DeclaringType.PrintEx(printer); printer.Println();
        printer.Print("assembly = "); Assembly.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() //override
    {
      // Renders through Print on a single-line printer, so the text lists exactly the fields Print
      // does.
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    /// <summary>
    /// Reads the base's name and entityId before this class's own fields, matching Write below
    /// field for field; any change in order or type on one side shifts every later value. The
    /// lambda looks up ReadStringNullable only when it runs, so that field being declared after
    /// this one does not matter, even though static initialisers run in textual order.
    /// </summary>
    public static CtxReadDelegate<RdOutOfProcessProvidedType> Read = (ctx, reader) =>
    {
      var name = ReadStringNullable(ctx, reader);
      var entityId = reader.ReadInt();
      var fullName = ReadStringNullable(ctx, reader);
      var @namespace = ReadStringNullable(ctx, reader);
      var baseType = reader.ReadInt();
      var declaringType = reader.ReadInt();
      var assembly = reader.ReadInt();
      return new RdOutOfProcessProvidedType(fullName, @namespace, baseType, declaringType, assembly, name, entityId);
    };
    /// <summary>
    /// Nullable form of the string reader, shared by Name, FullName and Namespace, which are all
    /// [CanBeNull] in the constructor.
    /// </summary>
    public static CtxReadDelegate<string> ReadStringNullable = Serializers.ReadString.NullableClass();
    
    public static CtxWriteDelegate<RdOutOfProcessProvidedType> Write = (ctx, writer, value) =>
    {
      // Emits three nullable strings and four ints, in the order Read consumes them.
      WriteStringNullable(ctx, writer, value.Name);
      writer.Write(value.EntityId);
      WriteStringNullable(ctx, writer, value.FullName);
      WriteStringNullable(ctx, writer, value.Namespace);
      writer.Write(value.BaseType);
      writer.Write(value.DeclaringType);
      writer.Write(value.Assembly);
    };
    public static CtxWriteDelegate<string> WriteStringNullable = Serializers.WriteString.NullableClass();
  }
  
  /// <summary>
  /// <p>Describes a constructor</p>
  /// </summary>
  public sealed class RdProvidedConstructorInfo : RdProvidedMethodBase
  {
    /// <summary>
    /// Adds no state of its own: DeclaringType, Flags, GenericArguments, Name and EntityId all come
    /// from RdProvidedMethodBase, and this class supplies equality, printing and the wire format
    /// for them.
    /// </summary>
    public RdProvidedConstructorInfo(int declaringType, RdProvidedMethodFlags flags, [CanBeNull] int[] genericArguments, [CanBeNull] string name, int entityId) : base(declaringType, flags, genericArguments, name, entityId)
    {
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdProvidedConstructorInfo) obj);
    }
    
    public bool Equals(RdProvidedConstructorInfo other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // GenericArguments compare element by element with SequenceEqual; null equals only null, so
      // null and an empty array are unequal.
      return DeclaringType == other.DeclaringType && Flags == other.Flags && (GenericArguments == null ? other.GenericArguments == null : other.GenericArguments != null && GenericArguments.SequenceEqual(other.GenericArguments)) && Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + DeclaringType.GetHashCode();
        // Flags enter as their int value. GenericArguments go through ContentHashCode rather than
        // the array's own GetHashCode, which is per reference and would split arrays that Equals
        // treats as equal.
        hash = (hash * 31) + (int) Flags;
        hash = (hash * 31) + (GenericArguments != null ? GenericArguments.ContentHashCode() : 0);
        hash = (hash * 31) + (Name != null ? Name.GetHashCode() : 0);
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedConstructorInfo (");
      using (printer.IndentCookie())
      {
        printer.Print("declaringType = "); DeclaringType.PrintEx(printer); printer.Println();
        printer.Print("flags = "); Flags.PrintEx(printer); printer.Println();
        printer.Print("genericArguments = "); GenericArguments.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
    
    /// <summary>
    /// Unlike the four other classes, reads the base's name and entityId last, after declaringType,
    /// flags and genericArguments; Write below uses the same order.
    /// </summary>
    public static CtxReadDelegate<RdProvidedConstructorInfo> Read = (ctx, reader) =>
    {
      var declaringType = reader.ReadInt();
      // The flags arrive as an int and are cast back with no range check, so a value outside the
      // enum is kept as a plain number.
      var flags = (RdProvidedMethodFlags) reader.ReadInt();
      var genericArguments = ReadIntArrayNullable(ctx, reader);
      var name = ReadStringNullable(ctx, reader);
      var entityId = reader.ReadInt();
      return new RdProvidedConstructorInfo(declaringType, flags, genericArguments, name, entityId);
    };
    /// <summary>
    /// Nullable form of the int-array reader, so a null genericArguments comes back as null and
    /// stays distinct from an empty array, as Equals expects.
    /// </summary>
    public static CtxReadDelegate<int[]> ReadIntArrayNullable = Serializers.ReadIntArray.NullableClass();
    public static CtxReadDelegate<string> ReadStringNullable = Serializers.ReadString.NullableClass();
    
    public static CtxWriteDelegate<RdProvidedConstructorInfo> Write = (ctx, writer, value) =>
    {
      writer.Write(value.DeclaringType);
      writer.Write((int) value.Flags);
      WriteIntArrayNullable(ctx, writer, value.GenericArguments);
      WriteStringNullable(ctx, writer, value.Name);
      writer.Write(value.EntityId);
    };
    public static CtxWriteDelegate<int[]> WriteIntArrayNullable = Serializers.WriteIntArray.NullableClass();
    public static CtxWriteDelegate<string> WriteStringNullable = Serializers.WriteString.NullableClass();
  }
  
  /// <summary>
  /// <p>Describes a property</p>
  /// </summary>
  public sealed class RdProvidedPropertyInfo : RdProvidedMemberInfo
  {
    public int DeclaringType {get; private set;}
    public int PropertyType {get; private set;}
    public bool CanRead {get; private set;}
    public bool CanWrite {get; private set;}
    /// <summary>
    /// Sets each property once; the private setters keep them fixed from outside the class
    /// afterwards.
    /// </summary>
    public RdProvidedPropertyInfo(int declaringType, int propertyType, bool canRead, bool canWrite, [CanBeNull] string name, int entityId) : base(name, entityId)
    {
      DeclaringType = declaringType;
      PropertyType = propertyType;
      CanRead = canRead;
      CanWrite = canWrite;
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdProvidedPropertyInfo) obj);
    }
    
    public bool Equals(RdProvidedPropertyInfo other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return DeclaringType == other.DeclaringType && PropertyType == other.PropertyType && CanRead == other.CanRead && CanWrite == other.CanWrite && Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        // A bool hashes to 1 for true and 0 for false. Example: DeclaringType 1, PropertyType 2,
        // CanRead true, CanWrite false, Name null and EntityId 0 step through 1, 33, 1024, 31744,
        // 984064 and 30505984.
        var hash = 0;
        hash = (hash * 31) + DeclaringType.GetHashCode();
        hash = (hash * 31) + PropertyType.GetHashCode();
        hash = (hash * 31) + CanRead.GetHashCode();
        hash = (hash * 31) + CanWrite.GetHashCode();
        hash = (hash * 31) + (Name != null ? Name.GetHashCode() : 0);
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedPropertyInfo (");
      using (printer.IndentCookie())
      {
        printer.Print("declaringType = "); DeclaringType.PrintEx(printer); printer.Println();
        printer.Print("propertyType = "); PropertyType.PrintEx(printer); printer.Println();
        printer.Print("canRead = "); CanRead.PrintEx(printer); printer.Println();
        printer.Print("canWrite = "); CanWrite.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
    
    /// <summary>
    /// Wire order: nullable name, entityId, declaringType, propertyType, then canRead and canWrite
    /// as bools; Write below must keep it.
    /// </summary>
    public static CtxReadDelegate<RdProvidedPropertyInfo> Read = (ctx, reader) =>
    {
      var name = ReadStringNullable(ctx, reader);
      var entityId = reader.ReadInt();
      var declaringType = reader.ReadInt();
      var propertyType = reader.ReadInt();
      var canRead = reader.ReadBool();
      var canWrite = reader.ReadBool();
      return new RdProvidedPropertyInfo(declaringType, propertyType, canRead, canWrite, name, entityId);
    };
    public static CtxReadDelegate<string> ReadStringNullable = Serializers.ReadString.NullableClass();
    
    /// <summary>
    /// The two bools are written in the order CanRead, CanWrite, and Read takes them back
    /// positionally; swapping them on one side alone would silently exchange the flags.
    /// </summary>
    public static CtxWriteDelegate<RdProvidedPropertyInfo> Write = (ctx, writer, value) =>
    {
      WriteStringNullable(ctx, writer, value.Name);
      writer.Write(value.EntityId);
      writer.Write(value.DeclaringType);
      writer.Write(value.PropertyType);
      writer.Write(value.CanRead);
      writer.Write(value.CanWrite);
    };
    public static CtxWriteDelegate<string> WriteStringNullable = Serializers.WriteString.NullableClass();
  }
  
  /// <summary>
  /// <p>Describes a field</p>
  /// </summary>
  public sealed class RdProvidedFieldInfo : RdProvidedMemberInfo
  {
    public int DeclaringType {get; private set;}
    public int FieldType {get; private set;}
    public bool IsStatic {get; private set;}
    public bool IsLiteral {get; private set;}
    public RdProvidedFieldInfo(int declaringType, int fieldType, bool isStatic, bool isLiteral, [CanBeNull] string name, int entityId) : base(name, entityId)
    {
      DeclaringType = declaringType;
      FieldType = fieldType;
      IsStatic = isStatic;
      IsLiteral = isLiteral;
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdProvidedFieldInfo) obj);
    }
    
    public bool Equals(RdProvidedFieldInfo other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return DeclaringType == other.DeclaringType && FieldType == other.FieldType && IsStatic == other.IsStatic && IsLiteral == other.IsLiteral && Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + DeclaringType.GetHashCode();
        hash = (hash * 31) + FieldType.GetHashCode();
        hash = (hash * 31) + IsStatic.GetHashCode();
        hash = (hash * 31) + IsLiteral.GetHashCode();
        hash = (hash * 31) + (Name != null ? Name.GetHashCode() : 0);
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedFieldInfo (");
      using (printer.IndentCookie())
      {
        printer.Print("declaringType = "); DeclaringType.PrintEx(printer); printer.Println();
        printer.Print("fieldType = "); FieldType.PrintEx(printer); printer.Println();
        printer.Print("isStatic = "); IsStatic.PrintEx(printer); printer.Println();
        printer.Print("isLiteral = "); IsLiteral.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
    
    /// <summary>
    /// Same wire layout as RdProvidedPropertyInfo (a nullable string, three ints, two bools), so
    /// nothing in the bytes tells the two apart; the caller must already know which delegate
    /// applies.
    /// </summary>
    public static CtxReadDelegate<RdProvidedFieldInfo> Read = (ctx, reader) =>
    {
      var name = ReadStringNullable(ctx, reader);
      var entityId = reader.ReadInt();
      var declaringType = reader.ReadInt();
      var fieldType = reader.ReadInt();
      var isStatic = reader.ReadBool();
      var isLiteral = reader.ReadBool();
      return new RdProvidedFieldInfo(declaringType, fieldType, isStatic, isLiteral, name, entityId);
    };
    public static CtxReadDelegate<string> ReadStringNullable = Serializers.ReadString.NullableClass();
    
    /// <summary>
    /// IsStatic and IsLiteral go out last, after the int pair, in the order Read expects.
    /// </summary>
    public static CtxWriteDelegate<RdProvidedFieldInfo> Write = (ctx, writer, value) =>
    {
      WriteStringNullable(ctx, writer, value.Name);
      writer.Write(value.EntityId);
      writer.Write(value.DeclaringType);
      writer.Write(value.FieldType);
      writer.Write(value.IsStatic);
      writer.Write(value.IsLiteral);
    };
    public static CtxWriteDelegate<string> WriteStringNullable = Serializers.WriteString.NullableClass();
  }
  
  /// <summary>
  /// <p>Describes an event</p>
  /// </summary>
  public sealed class RdProvidedEventInfo : RdProvidedMemberInfo
  {
    public int DeclaringType {get; private set;}
    public int EventHandlerType {get; private set;}
    public RdProvidedEventInfo(int declaringType, int eventHandlerType, [CanBeNull] string name, int entityId) : base(name, entityId)
    {
      DeclaringType = declaringType;
      EventHandlerType = eventHandlerType;
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdProvidedEventInfo) obj);
    }
    
    public bool Equals(RdProvidedEventInfo other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return DeclaringType == other.DeclaringType && EventHandlerType == other.EventHandlerType && Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        // Example: DeclaringType 2, EventHandlerType 3, Name null and EntityId 5 give 2, 65, 2015
        // and then 62470.
        var hash = 0;
        hash = (hash * 31) + DeclaringType.GetHashCode();
        hash = (hash * 31) + EventHandlerType.GetHashCode();
        hash = (hash * 31) + (Name != null ? Name.GetHashCode() : 0);
        hash = (hash * 31) + EntityId.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedEventInfo (");
      using (printer.IndentCookie())
      {
        printer.Print("declaringType = "); DeclaringType.PrintEx(printer); printer.Println();
        printer.Print("eventHandlerType = "); EventHandlerType.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
    
    /// <summary>
    /// The smallest layout of the five: nullable name, entityId, declaringType, eventHandlerType.
    /// </summary>
    public static CtxReadDelegate<RdProvidedEventInfo> Read = (ctx, reader) =>
    {
      var name = ReadStringNullable(ctx, reader);
      var entityId = reader.ReadInt();
      var declaringType = reader.ReadInt();
      var eventHandlerType = reader.ReadInt();
      return new RdProvidedEventInfo(declaringType, eventHandlerType, name, entityId);
    };
    public static CtxReadDelegate<string> ReadStringNullable = Serializers.ReadString.NullableClass();
    
    /// <summary>
    /// Writes the same four values in Read's order.
    /// </summary>
    public static CtxWriteDelegate<RdProvidedEventInfo> Write = (ctx, writer, value) =>
    {
      WriteStringNullable(ctx, writer, value.Name);
      writer.Write(value.EntityId);
      writer.Write(value.DeclaringType);
      writer.Write(value.EventHandlerType);
    };
    public static CtxWriteDelegate<string> WriteStringNullable = Serializers.WriteString.NullableClass();
  }
}
