/*
 * Defines five immutable argument records used as call arguments in the type-providers protocol,
 * all built on one pattern. A primary constructor rejects null reference fields and sets
 * properties that callers can only read, and Deconstruct hands them back in declaration order. The
 * static Read and Write delegates encode the fields in one fixed order. Read rebuilds each object
 * through its constructor, so the null checks also apply to decoded data. Equality is by value,
 * with strings compared by content and arrays element by element. GetHashCode folds the same
 * fields with a multiplier of 31, and Print gives an indented multi-line form that ToString reuses
 * on one line.
 */
using System;
using System.Linq;
using JetBrains.Collections;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Serialization;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Server;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  /// <summary>
  /// Pairs an entity id with a name string and a static-argument array; only the two reference
  /// fields are checked for null, and an empty array is accepted.
  /// </summary>
  public sealed class ApplyStaticArgumentsForMethodArgs : IPrintable, IEquatable<ApplyStaticArgumentsForMethodArgs>
  {
    //fields
    public int EntityId { get; private set; }
    public string FullNameAfterArguments { get; private set; }
    public RdStaticArg[] StaticArgs { get; private set; }

    //primary constructor
    public ApplyStaticArgumentsForMethodArgs(int entityId, string fullNameAfterArguments, RdStaticArg[] staticArgs)
    {
      if (fullNameAfterArguments == null) throw new ArgumentNullException("fullNameAfterArguments");
      if (staticArgs == null) throw new ArgumentNullException("staticArgs");

      EntityId = entityId;
      FullNameAfterArguments = fullNameAfterArguments;
      StaticArgs = staticArgs;
    }

    /// <summary>
    /// Enables tuple-style deconstruction such as var (id, name, args) = value, returning the
    /// stored references, so the array is the same instance the object holds.
    /// </summary>
    public void Deconstruct(out int entityId, out string fullNameAfterArguments, out RdStaticArg[] staticArgs)
    {
      entityId = EntityId;
      fullNameAfterArguments = FullNameAfterArguments;
      staticArgs = StaticArgs;
    }

    //companion
    public static CtxReadDelegate<ApplyStaticArgumentsForMethodArgs> Read = (ctx, reader) =>
    {
      // Reads int, string, then array, mirroring Write below; if either side reorders or adds a
      // field, every later value is decoded from the wrong bytes.
      var entityId = reader.ReadInt();
      var fullNameAfterArguments = reader.ReadString();
      var staticArgs = ReadRdStaticArgArray(ctx, reader);
      return new ApplyStaticArgumentsForMethodArgs(entityId, fullNameAfterArguments, staticArgs);
    };
    /// <summary>
    /// Array reader built once from RdStaticArg.Read; Read above looks this field up only when it
    /// runs, so it is already set by then even though it is declared later.
    /// </summary>
    public static CtxReadDelegate<RdStaticArg[]> ReadRdStaticArgArray = RdStaticArg.Read.Array();

    /// <summary>
    /// Writes the fields in the order Read expects; value must be non-null because its properties
    /// are read directly.
    /// </summary>
    public static CtxWriteDelegate<ApplyStaticArgumentsForMethodArgs> Write = (ctx, writer, value) =>
    {
      writer.Write(value.EntityId);
      writer.Write(value.FullNameAfterArguments);
      WriteRdStaticArgArray(ctx, writer, value.StaticArgs);
    };
    public static CtxWriteDelegate<RdStaticArg[]> WriteRdStaticArgArray = RdStaticArg.Write.Array();

    //equals trait
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      // An exact type match is required, so an object of any other type compares unequal before
      // the typed Equals runs.
      if (obj.GetType() != GetType()) return false;
      return Equals((ApplyStaticArgumentsForMethodArgs) obj);
    }

    public bool Equals(ApplyStaticArgumentsForMethodArgs other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Strings compare by content with ==, and SequenceEqual walks both arrays in order, so
      // instances built from distinct but equal arrays are equal, while the same args in another
      // order are not.
      return EntityId == other.EntityId && FullNameAfterArguments == other.FullNameAfterArguments && StaticArgs.SequenceEqual(other.StaticArgs);
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // Folds each field into a running total: with EntityId 2 the first step gives 0*31+2 = 2,
        // and the next gives 62 plus the name's hash; unchecked lets the arithmetic wrap instead
        // of throwing on overflow.
        hash = hash * 31 + EntityId.GetHashCode();
        hash = hash * 31 + FullNameAfterArguments.GetHashCode();
        // The array goes through CollectionEx.ContentHashCode rather than the array's own
        // reference-based GetHashCode, matching the element-wise comparison in Equals.
        hash = hash * 31 + CollectionEx.ContentHashCode(StaticArgs);
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      // Writes a header line, then one indented line per field via PrintEx, and closes with a
      // parenthesis after the indent block ends.
      printer.Println("ApplyStaticArgumentsForMethodArgs (");
      using (printer.IndentCookie())
      {
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
        printer.Print("fullNameAfterArguments = "); FullNameAfterArguments.PrintEx(printer); printer.Println();
        printer.Print("staticArgs = "); StaticArgs.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }


  /// <summary>
  /// Carries an id, a path of type-name strings and the static arguments to apply; both arrays must
  /// be non-null but may be empty.
  /// </summary>
  public sealed class ApplyStaticArgumentsParameters : IPrintable, IEquatable<ApplyStaticArgumentsParameters>
  {
    //fields
    public int Id { get; private set; }
    public string[] TypePathWithArguments { get; private set; }
    public RdStaticArg[] StaticArguments { get; private set; }

    //primary constructor
    public ApplyStaticArgumentsParameters(int id, string[] typePathWithArguments, RdStaticArg[] staticArguments)
    {
      if (typePathWithArguments == null) throw new ArgumentNullException("typePathWithArguments");
      if (staticArguments == null) throw new ArgumentNullException("staticArguments");

      Id = id;
      TypePathWithArguments = typePathWithArguments;
      StaticArguments = staticArguments;
    }

    public void Deconstruct(out int id, out string[] typePathWithArguments, out RdStaticArg[] staticArguments)
    {
      id = Id;
      typePathWithArguments = TypePathWithArguments;
      staticArguments = StaticArguments;
    }

    //companion
    public static CtxReadDelegate<ApplyStaticArgumentsParameters> Read = (ctx, reader) =>
    {
      var id = reader.ReadInt();
      // Reads the id, the string array and the static-argument array in the order Write emits
      // them; the two array readers are static fields set when the type initializes.
      var typePathWithArguments = ReadStringArray(ctx, reader);
      var staticArguments = ReadRdStaticArgArray(ctx, reader);
      return new ApplyStaticArgumentsParameters(id, typePathWithArguments, staticArguments);
    };
    /// <summary>
    /// Built from the library's single-string reader, so each element of the path is read as one
    /// string.
    /// </summary>
    public static CtxReadDelegate<string[]> ReadStringArray = JetBrains.Rd.Impl.Serializers.ReadString.Array();
    public static CtxReadDelegate<RdStaticArg[]> ReadRdStaticArgArray = RdStaticArg.Read.Array();

    public static CtxWriteDelegate<ApplyStaticArgumentsParameters> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      WriteStringArray(ctx, writer, value.TypePathWithArguments);
      WriteRdStaticArgArray(ctx, writer, value.StaticArguments);
    };
    public static CtxWriteDelegate<string[]> WriteStringArray = JetBrains.Rd.Impl.Serializers.WriteString.Array();
    public static CtxWriteDelegate<RdStaticArg[]> WriteRdStaticArgArray = RdStaticArg.Write.Array();

    //equals trait
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ApplyStaticArgumentsParameters) obj);
    }

    public bool Equals(ApplyStaticArgumentsParameters other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Both arrays are compared element by element and in order; a path {"A","B"} equals another
      // {"A","B"} array but not {"B","A"}.
      return Id == other.Id && TypePathWithArguments.SequenceEqual(other.TypePathWithArguments) && StaticArguments.SequenceEqual(other.StaticArguments);
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = hash * 31 + Id.GetHashCode();
        // Both arrays go through ContentHashCode, paired with the element-wise checks in Equals.
        hash = hash * 31 + CollectionEx.ContentHashCode(TypePathWithArguments);
        hash = hash * 31 + CollectionEx.ContentHashCode(StaticArguments);
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      printer.Println("ApplyStaticArgumentsParameters (");
      using (printer.IndentCookie())
      {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("typePathWithArguments = "); TypePathWithArguments.PrintEx(printer); printer.Println();
        printer.Print("staticArguments = "); StaticArguments.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }


  /// <summary>
  /// Names an entity and its kind; both fields are value types, so the constructor has nothing to
  /// null-check and accepts any values.
  /// </summary>
  public sealed class GetCustomAttributesArgs : IPrintable, IEquatable<GetCustomAttributesArgs>
  {
    //fields
    public int EntityId { get; private set; }
    public RdProvidedEntityType ProvidedEntityType { get; private set; }

    //primary constructor
    public GetCustomAttributesArgs(int entityId, RdProvidedEntityType providedEntityType)
    {
      EntityId = entityId;
      ProvidedEntityType = providedEntityType;
    }

    public void Deconstruct(out int entityId, out RdProvidedEntityType providedEntityType)
    {
      entityId = EntityId;
      providedEntityType = ProvidedEntityType;
    }

    //companion
    public static CtxReadDelegate<GetCustomAttributesArgs> Read = (ctx, reader) =>
    {
      var entityId = reader.ReadInt();
      // The enum travels as a plain int and is cast back without validation, so a number with no
      // named RdProvidedEntityType member still yields an object.
      var providedEntityType = (RdProvidedEntityType) reader.ReadInt();
      return new GetCustomAttributesArgs(entityId, providedEntityType);
    };

    public static CtxWriteDelegate<GetCustomAttributesArgs> Write = (ctx, writer, value) =>
    {
      writer.Write(value.EntityId);
      writer.Write((int) value.ProvidedEntityType);
    };

    //equals trait
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((GetCustomAttributesArgs) obj);
    }

    public bool Equals(GetCustomAttributesArgs other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return EntityId == other.EntityId && ProvidedEntityType == other.ProvidedEntityType;
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = hash * 31 + EntityId.GetHashCode();
        // Uses the enum's int value directly: EntityId 3 with a type value of 1 gives
        // (0*31+3)*31+1 = 94.
        hash = hash * 31 + (int) ProvidedEntityType;
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      printer.Println("GetCustomAttributesArgs (");
      using (printer.IndentCookie())
      {
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
        printer.Print("providedEntityType = "); ProvidedEntityType.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }


  /// <summary>
  /// Holds a type-provider id and two strings; both strings must be non-null, though an empty
  /// string passes.
  /// </summary>
  public sealed class GetGeneratedAssemblyContentsParameters : IPrintable, IEquatable<GetGeneratedAssemblyContentsParameters>
  {
    //fields
    public int TypeProviderId { get; private set; }
    public string SyntheticMethodBase { get; private set; }
    public string Parameters { get; private set; }

    //primary constructor
    public GetGeneratedAssemblyContentsParameters(int typeProviderId, string syntheticMethodBase, string parameters)
    {
      if (syntheticMethodBase == null) throw new ArgumentNullException("syntheticMethodBase");
      if (parameters == null) throw new ArgumentNullException("parameters");

      TypeProviderId = typeProviderId;
      SyntheticMethodBase = syntheticMethodBase;
      Parameters = parameters;
    }

    public void Deconstruct(out int typeProviderId, out string syntheticMethodBase, out string parameters)
    {
      typeProviderId = TypeProviderId;
      syntheticMethodBase = SyntheticMethodBase;
      parameters = Parameters;
    }

    //companion
    public static CtxReadDelegate<GetGeneratedAssemblyContentsParameters> Read = (ctx, reader) =>
    {
      // The two strings are read back to back after the int, so their order must match Write, or
      // the values swap with no error.
      var typeProviderId = reader.ReadInt();
      var syntheticMethodBase = reader.ReadString();
      var parameters = reader.ReadString();
      return new GetGeneratedAssemblyContentsParameters(typeProviderId, syntheticMethodBase, parameters);
    };

    public static CtxWriteDelegate<GetGeneratedAssemblyContentsParameters> Write = (ctx, writer, value) =>
    {
      writer.Write(value.TypeProviderId);
      writer.Write(value.SyntheticMethodBase);
      writer.Write(value.Parameters);
    };

    //equals trait
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((GetGeneratedAssemblyContentsParameters) obj);
    }

    public bool Equals(GetGeneratedAssemblyContentsParameters other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // All three fields compare by value; the strings use ordinal content comparison through ==.
      return TypeProviderId == other.TypeProviderId && SyntheticMethodBase == other.SyntheticMethodBase && Parameters == other.Parameters;
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // Each step multiplies the running total by 31, so swapping the two string values changes
        // the resulting hash.
        hash = hash * 31 + TypeProviderId.GetHashCode();
        hash = hash * 31 + SyntheticMethodBase.GetHashCode();
        hash = hash * 31 + Parameters.GetHashCode();
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      printer.Println("GetGeneratedAssemblyContentsParameters (");
      using (printer.IndentCookie())
      {
        printer.Print("typeProviderId = "); TypeProviderId.PrintEx(printer); printer.Println();
        printer.Print("syntheticMethodBase = "); SyntheticMethodBase.PrintEx(printer); printer.Println();
        printer.Print("parameters = "); Parameters.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }


  /// <summary>
  /// Wraps a single type-name string, which must be non-null; an empty string is accepted.
  /// </summary>
  public sealed class GetStaticArgumentsParameters : IPrintable, IEquatable<GetStaticArgumentsParameters>
  {
    //fields
    public string TypeWithoutArguments { get; private set; }

    //primary constructor
    public GetStaticArgumentsParameters(string typeWithoutArguments)
    {
      if (typeWithoutArguments == null) throw new ArgumentNullException("typeWithoutArguments");

      TypeWithoutArguments = typeWithoutArguments;
    }

    public void Deconstruct(out string typeWithoutArguments)
    {
      typeWithoutArguments = TypeWithoutArguments;
    }

    //companion
    public static CtxReadDelegate<GetStaticArgumentsParameters> Read = (ctx, reader) =>
    {
      var typeWithoutArguments = reader.ReadString();
      return new GetStaticArgumentsParameters(typeWithoutArguments);
    };

    public static CtxWriteDelegate<GetStaticArgumentsParameters> Write = (ctx, writer, value) =>
    {
      writer.Write(value.TypeWithoutArguments);
    };

    //equals trait
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((GetStaticArgumentsParameters) obj);
    }

    public bool Equals(GetStaticArgumentsParameters other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return TypeWithoutArguments == other.TypeWithoutArguments;
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // With one field the result is 0*31 plus the string's hash, which is just the string's own
        // hash code.
        hash = hash * 31 + TypeWithoutArguments.GetHashCode();
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      printer.Println("GetStaticArgumentsParameters (");
      using (printer.IndentCookie())
      {
        printer.Print("typeWithoutArguments = "); TypeWithoutArguments.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }
}
