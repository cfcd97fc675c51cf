/*
 * Holds the eight values sent to ask for the type providers of one assembly to be instantiated, as
 * an Rd protocol message whose properties are set only in the constructor. The constructor rejects
 * null for every reference field, so the other members use those fields without null guards. Read
 * and Write are static delegates that move the fields over the wire in one fixed order. The nested
 * RdResolutionEnvironment and RdFakeTcImports are handled by those types' own Read and Write.
 * Equals, GetHashCode, Print and ToString give value semantics and a readable dump over the same
 * fields.
 */
using System;
using System.Linq;
using JetBrains.Collections;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Server;
// ReSharper disable UnusedVariable
// ReSharper disable InconsistentNaming

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  /// <summary>
  /// <p>Represents class schema:</p> 
  /// <code>
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class InstantiateTypeProvidersOfAssemblyParameters
  /// {
  ///     string runTimeAssemblyFileName 
  ///     string designTimeAssemblyNameString 
  ///     instance RdResolutionEnvironment rdResolutionEnvironment 
  ///     bool isInvalidationSupported 
  ///     bool isInteractive 
  ///     string systemRuntimeAssemblyVersion 
  ///     array string compilerToolsPath 
  ///     instance RdFakeTcImports fakeTcImports 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class InstantiateTypeProvidersOfAssemblyParameters : IPrintable, IEquatable<InstantiateTypeProvidersOfAssemblyParameters>
  {
    /// <summary>
    /// Setters are private and only the constructor assigns them, so the values are fixed once the
    /// object is built.
    /// </summary>
    public string RunTimeAssemblyFileName {get; private set;}
    public string DesignTimeAssemblyNameString {get; private set;}
    public RdResolutionEnvironment RdResolutionEnvironment {get; private set;}
    public bool IsInvalidationSupported {get; private set;}
    public bool IsInteractive {get; private set;}
    public string SystemRuntimeAssemblyVersion {get; private set;}
    /// <summary>
    /// The array passed in is stored as is, with no copy. Equals and GetHashCode read its elements,
    /// so editing it after construction changes both results.
    /// </summary>
    public string[] CompilerToolsPath {get; private set;}
    public RdFakeTcImports FakeTcImports {get; private set;}
    /// <summary>
    /// Only the two bools skip the null check, since they are value types. Every other argument
    /// must be non-null, or an ArgumentNullException naming that parameter is thrown.
    /// </summary>
    public InstantiateTypeProvidersOfAssemblyParameters(string runTimeAssemblyFileName, string designTimeAssemblyNameString, RdResolutionEnvironment rdResolutionEnvironment, bool isInvalidationSupported, bool isInteractive, string systemRuntimeAssemblyVersion, string[] compilerToolsPath, RdFakeTcImports fakeTcImports)
    {
      if (runTimeAssemblyFileName == null) throw new ArgumentNullException("runTimeAssemblyFileName");
      if (designTimeAssemblyNameString == null) throw new ArgumentNullException("designTimeAssemblyNameString");
      if (rdResolutionEnvironment == null) throw new ArgumentNullException("rdResolutionEnvironment");
      if (systemRuntimeAssemblyVersion == null) throw new ArgumentNullException("systemRuntimeAssemblyVersion");
      if (compilerToolsPath == null) throw new ArgumentNullException("compilerToolsPath");
      if (fakeTcImports == null) throw new ArgumentNullException("fakeTcImports");
      RunTimeAssemblyFileName = runTimeAssemblyFileName;
      DesignTimeAssemblyNameString = designTimeAssemblyNameString;
      RdResolutionEnvironment = rdResolutionEnvironment;
      IsInvalidationSupported = isInvalidationSupported;
      IsInteractive = isInteractive;
      SystemRuntimeAssemblyVersion = systemRuntimeAssemblyVersion;
      CompilerToolsPath = compilerToolsPath;
      FakeTcImports = fakeTcImports;
    }
    
    /// <summary>
    /// Lets callers unpack all eight fields with tuple syntax, in constructor order.
    /// </summary>
    public void Deconstruct(out string runTimeAssemblyFileName, out string designTimeAssemblyNameString, out RdResolutionEnvironment rdResolutionEnvironment, out bool isInvalidationSupported, out bool isInteractive, out string systemRuntimeAssemblyVersion, out string[] compilerToolsPath, out RdFakeTcImports fakeTcImports)
    {
      runTimeAssemblyFileName = RunTimeAssemblyFileName;
      designTimeAssemblyNameString = DesignTimeAssemblyNameString;
      rdResolutionEnvironment = RdResolutionEnvironment;
      isInvalidationSupported = IsInvalidationSupported;
      isInteractive = IsInteractive;
      systemRuntimeAssemblyVersion = SystemRuntimeAssemblyVersion;
      compilerToolsPath = CompilerToolsPath;
      fakeTcImports = FakeTcImports;
    }
    
    
    /// <summary>
    /// The class is sealed, so the GetType check passes only for another
    /// InstantiateTypeProvidersOfAssemblyParameters, and the cast then hands off to the typed
    /// overload.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((InstantiateTypeProvidersOfAssemblyParameters)obj);
    }
  
    public bool Equals(InstantiateTypeProvidersOfAssemblyParameters other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Strings compare by value with ==, and the two nested objects through their own Equals.
      // CompilerToolsPath is compared element by element with SequenceEqual, so two separate
      // arrays holding the same strings in the same order count as equal. No null guards are
      // needed because the constructor forbids null fields.
      return RunTimeAssemblyFileName == other.RunTimeAssemblyFileName && DesignTimeAssemblyNameString == other.DesignTimeAssemblyNameString && RdResolutionEnvironment.Equals(other.RdResolutionEnvironment) && IsInvalidationSupported == other.IsInvalidationSupported && IsInteractive == other.IsInteractive && SystemRuntimeAssemblyVersion == other.SystemRuntimeAssemblyVersion && CompilerToolsPath.SequenceEqual(other.CompilerToolsPath) && FakeTcImports.Equals(other.FakeTcImports);
    }
    
    public override int GetHashCode()
    {
      // Multiplies by 31 and adds each field in turn. The unchecked block lets the sum wrap past
      // int.MaxValue instead of throwing in a checked build.
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + RunTimeAssemblyFileName.GetHashCode();
        hash = (hash * 31) + DesignTimeAssemblyNameString.GetHashCode();
        hash = (hash * 31) + RdResolutionEnvironment.GetHashCode();
        hash = (hash * 31) + IsInvalidationSupported.GetHashCode();
        hash = (hash * 31) + IsInteractive.GetHashCode();
        hash = (hash * 31) + SystemRuntimeAssemblyVersion.GetHashCode();
        // An array's own GetHashCode is reference-based and could not match the element-wise
        // Equals, so the array goes through ContentHashCode instead.
        hash = (hash * 31) + CompilerToolsPath.ContentHashCode();
        hash = (hash * 31) + FakeTcImports.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("InstantiateTypeProvidersOfAssemblyParameters (");
      // The using block disposes the cookie at its end, so the indentation added for the fields is
      // undone before the closing parenthesis is printed.
      using (printer.IndentCookie()) 
      {
        printer.Print("runTimeAssemblyFileName = "); RunTimeAssemblyFileName.PrintEx(printer); printer.Println();
        printer.Print("designTimeAssemblyNameString = "); DesignTimeAssemblyNameString.PrintEx(printer); printer.Println();
        printer.Print("rdResolutionEnvironment = "); RdResolutionEnvironment.PrintEx(printer); printer.Println();
        printer.Print("isInvalidationSupported = "); IsInvalidationSupported.PrintEx(printer); printer.Println();
        printer.Print("isInteractive = "); IsInteractive.PrintEx(printer); printer.Println();
        printer.Print("systemRuntimeAssemblyVersion = "); SystemRuntimeAssemblyVersion.PrintEx(printer); printer.Println();
        printer.Print("compilerToolsPath = "); CompilerToolsPath.PrintEx(printer); printer.Println();
        printer.Print("fakeTcImports = "); FakeTcImports.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      // Reuses Print, so ToString shows the same fields as the multi-line dump.
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    /// <summary>
    /// Reads fields in exactly the order Write emits them. Reordering, adding or removing a field
    /// on one side without the other misaligns every later value in the stream.
    /// </summary>
    public static CtxReadDelegate<InstantiateTypeProvidersOfAssemblyParameters> Read = (ctx, reader) =>
    {
      var runTimeAssemblyFileName = reader.ReadString();
      var designTimeAssemblyNameString = reader.ReadString();
      var rdResolutionEnvironment = RdResolutionEnvironment.Read(ctx, reader);
      var isInvalidationSupported = reader.ReadBool();
      var isInteractive = reader.ReadBool();
      var systemRuntimeAssemblyVersion = reader.ReadString();
      // ReadStringArray is declared below, but the lambda looks it up only when invoked, after all
      // static initializers have run, so the order of declarations does no harm.
      var compilerToolsPath = ReadStringArray(ctx, reader);
      var fakeTcImports = RdFakeTcImports.Read(ctx, reader);
      // Builds the result through the constructor, so a null decoded for a required field surfaces
      // here as an ArgumentNullException.
      return new InstantiateTypeProvidersOfAssemblyParameters(runTimeAssemblyFileName, designTimeAssemblyNameString, rdResolutionEnvironment, isInvalidationSupported, isInteractive, systemRuntimeAssemblyVersion, compilerToolsPath, fakeTcImports);
    };

    /// <summary>
    /// Built once from the single-string reader and reused by every call of Read.
    /// </summary>
    public static CtxReadDelegate<string[]> ReadStringArray = Serializers.ReadString.Array();
    
    /// <summary>
    /// Expects a non-null value. Fields go out in constructor order, matching Read.
    /// </summary>
    public static CtxWriteDelegate<InstantiateTypeProvidersOfAssemblyParameters> Write = (ctx, writer, value) =>
    {
      writer.Write(value.RunTimeAssemblyFileName);
      writer.Write(value.DesignTimeAssemblyNameString);
      RdResolutionEnvironment.Write(ctx, writer, value.RdResolutionEnvironment);
      writer.Write(value.IsInvalidationSupported);
      writer.Write(value.IsInteractive);
      writer.Write(value.SystemRuntimeAssemblyVersion);
      WriteStringArray(ctx, writer, value.CompilerToolsPath);
      RdFakeTcImports.Write(ctx, writer, value.FakeTcImports);
    };

    public static CtxWriteDelegate<string[]> WriteStringArray = Serializers.WriteString.Array();
  }
}
