/*
 * Declares the handling side of the same three-member Rd extension, along with its own copy of
 * RuntimeInfo. DebuggerProcessAgentSlaveModel builds an int-to-RuntimeInfo call, a string-list
 * property and a string signal, then flags them and registers them as bindable children. Its
 * public constructor identifies and binds the model under the same name that the Direct model
 * uses. Here CalculateRuntimes is exposed as an IRdEndpoint for installing a handler, and
 * TraceCategories as a viewable property. LogError is reachable only through a method that fires
 * the signal, so outside code cannot subscribe to it. RuntimeInfo compares and hashes by list
 * contents and supplies the serializers for the call's response.
 */
namespace JetBrains.Platform.DebuggerAgent.Model.Reversed {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Collections;
  using JetBrains.Collections.Viewable;
  using JetBrains.Lifetimes;
  using JetBrains.Annotations;
  using JetBrains.Diagnostics;
  using JetBrains.Platform.Unsafe;
  using JetBrains.Rd;
  using JetBrains.Rd.Attributes;
  using JetBrains.Rd.Base;
  using JetBrains.Rd.Impl;
  using JetBrains.Rd.Tasks;
  using JetBrains.Rd.Util;
  using JetBrains.Serialization;
  using JetBrains.Rd.Reflection;
  using JetBrains.Util.dataStructures.TypedIntrinsics;
  /// <summary>
  /// A usable instance comes only from the public constructor; the private constructors stop after
  /// wiring the members.
  /// </summary>
  public class DebuggerProcessAgentSlaveModel : RdExtBase {
    [NotNull]    private readonly RdCall<System.Int32, RuntimeInfo> _CalculateRuntimes;
    [NotNull]    private readonly RdProperty<System.Collections.Generic.List<System.String>> _TraceCategories;
    [NotNull]    private readonly RdSignal<System.String> _LogError;
    /// <summary>
    /// Typed as IRdEndpoint, the receiving view, where a handler turns each int request into a
    /// RuntimeInfo. The same RdCall object sits behind both views.
    /// </summary>
    [NotNull]    public IRdEndpoint<System.Int32, RuntimeInfo> CalculateRuntimes {
      get {
        return _CalculateRuntimes;
      }
    }
    /// <summary>
    /// Can be read, set or advised; its values pass through WriteStringList and ReadStringList.
    /// </summary>
    [NotNull] public IViewableProperty<System.Collections.Generic.List<System.String>> TraceCategories {
      get {
        return _TraceCategories;
      }
    }
    
    #region Constructors
    
    /// <summary>
    /// Same wiring as the Direct model: null checks and flags, then BindableChildren entries named
    /// calculateRuntimes, traceCategories and logError, which also label the members in Print.
    /// </summary>
    private DebuggerProcessAgentSlaveModel([NotNull] RdCall<System.Int32, RuntimeInfo> calculateRuntimes, [NotNull] RdProperty<System.Collections.Generic.List<System.String>> traceCategories, [NotNull] RdSignal<System.String> logError) {
      if (calculateRuntimes == null) throw new ArgumentNullException("calculateRuntimes");
      if (traceCategories == null) throw new ArgumentNullException("traceCategories");
      if (logError == null) throw new ArgumentNullException("logError");
      _CalculateRuntimes = calculateRuntimes;
      _TraceCategories = traceCategories;
      _LogError = logError;
      // With OptimizeNested, the list is carried as plain data rather than bound as a nested
      // entity.
      _TraceCategories.OptimizeNested = true;
      // Async allows both the call and the signal to be used from threads other than the
      // protocol's scheduler thread.
      _CalculateRuntimes.Async = true;
      _LogError.Async = true;
      
      BindableChildren.Add(new KeyValuePair<string, object>("calculateRuntimes", _CalculateRuntimes));
      BindableChildren.Add(new KeyValuePair<string, object>("traceCategories", _TraceCategories));
      BindableChildren.Add(new KeyValuePair<string, object>("logError", _LogError));
    }
    
    /// <summary>
    /// Uses this namespace's own RuntimeInfo serializers, which write the same single string list
    /// as the Direct copy.
    /// </summary>
    private DebuggerProcessAgentSlaveModel() : this(
      new RdCall<System.Int32, RuntimeInfo>(Serializers.ReadInt, Serializers.WriteInt, RuntimeInfo.Read, RuntimeInfo.Write),
      new RdProperty<System.Collections.Generic.List<System.String>>(ReadStringList, WriteStringList),
      new RdSignal<System.String>(Serializers.ReadString, Serializers.WriteString)
    ) {}
    #endregion
    #region Factory
    /// <summary>
    /// Matches the constant in the Direct model of this document.
    /// </summary>
    protected override long SerializationHash {get { return 2961394111667757494L; } }
    
    #endregion
    #region Registration
    protected override Action<ISerializers> Register { get { return RegisterDeclaredTypesSerializers; }}
    
    /// <summary>
    /// Hands itself to RegisterToplevelOnce, which keys on the model type so that a second call
    /// does nothing new.
    /// </summary>
    public static void RegisterDeclaredTypesSerializers( ISerializers serializers) {
      serializers.RegisterToplevelOnce( typeof(DebuggerProcessAgentSlaveModel), RegisterDeclaredTypesSerializers);
    }
    #endregion
    #region Static Fields
    
    /// <summary>
    /// The reader and writer come from the same list combinator over string serializers and must
    /// stay paired.
    /// </summary>
    public static CtxReadDelegate<System.Collections.Generic.List<System.String>> ReadStringList = SerializersEx.List<System.String>(Serializers.ReadString);
    
    public static CtxWriteDelegate<System.Collections.Generic.List<System.String>> WriteStringList = SerializersEx.List<System.String>(Serializers.WriteString);
    #endregion
    #region Primary Constructor
    /// <summary>
    /// Identify comes first, mixing the model name into the root id; Bind then attaches the model
    /// under that same name for the lifetime.
    /// </summary>
    public DebuggerProcessAgentSlaveModel(Lifetime lifetime, IProtocol protocol) : this() {
      Identify(protocol.Identities, RdId.Root.Mix("DebuggerProcessAgentSlaveModel"));
      
      Bind(lifetime, protocol, "DebuggerProcessAgentSlaveModel");
    }
    
    #endregion
    #region Instance Fields
    
    #endregion
    #region Methods
    
    /// <summary>
    /// The only public access to the signal: it passes value to Fire as given.
    /// </summary>
    [NotNull] public void LogError(System.String value) {
      _LogError.Fire(value);
    }
    #endregion
    #region Equals/GetHashCode
    #endregion
    #region Printable
    
    /// <summary>
    /// Writes a header, one indented line per member, then a closing parenthesis; ToString flattens
    /// this with a single-line printer.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("DebuggerProcessAgentSlaveModel (");
      using (printer.IndentCookie()) {
        printer.Print("calculateRuntimes = "); _CalculateRuntimes.PrintEx(printer); printer.Println();
        printer.Print("traceCategories = "); _TraceCategories.PrintEx(printer); printer.Println();
        printer.Print("logError = "); _LogError.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }
  
  #region Aux Entities
  /// <summary>
  /// <p>Main container with all possible info about <br />
  /// runtime on the attached process.</p>
  /// </summary>
  public sealed class RuntimeInfo : IPrintable, IEquatable<RuntimeInfo> {
    /// <summary>
    /// Stores the caller's list instance, so changes made later to it affect equality, hashing and
    /// printing.
    /// </summary>
    [NotNull] public List<String> LoadedRuntimes {get; private set;}
    
    public RuntimeInfo([NotNull] List<String> loadedRuntimes) {
      if (loadedRuntimes == null) throw new ArgumentNullException("loadedRuntimes");
      LoadedRuntimes = loadedRuntimes;
    }
    /// <summary>
    /// Returns the stored list reference through an out parameter to support deconstruction.
    /// </summary>
    public void Deconstruct([NotNull] out List<String> loadedRuntimes) {
      loadedRuntimes = LoadedRuntimes;
    }
    
    public static CtxReadDelegate<System.Collections.Generic.List<System.String>> ReadStringList = SerializersEx.List<System.String>(Serializers.ReadString);
    /// <summary>
    /// A RuntimeInfo is read as a bare string list and then wrapped, mirroring Write below.
    /// </summary>
    public static CtxReadDelegate<RuntimeInfo> Read = (__id, __reader) => {
      var loadedRuntimes = ReadStringList(__id, __reader);
      return new RuntimeInfo(loadedRuntimes);
    };
    
    public static CtxWriteDelegate<System.Collections.Generic.List<System.String>> WriteStringList = SerializersEx.List<System.String>(Serializers.WriteString);
    public static CtxWriteDelegate<RuntimeInfo> Write = (__id, __stream, __value) => {
      WriteStringList(__id, __stream, __value.LoadedRuntimes);
    };
    
    #region Equals
    
    /// <summary>
    /// Rejects null and any other runtime type, and short-circuits when both are the same
    /// reference.
    /// </summary>
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((RuntimeInfo) obj);
    }
    
    public bool Equals(RuntimeInfo other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Element-by-element and order-sensitive: ["x"] equals ["x"] but ["x","y"] does not equal
      // ["y","x"].
      return LoadedRuntimes.SequenceEqual(other.LoadedRuntimes);
    }
    #endregion
    #region Hash code
    
    /// <summary>
    /// With a single field, 0*31 plus the content hash is that hash unchanged; unchecked keeps the
    /// arithmetic from throwing on overflow.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + LoadedRuntimes.ContentHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("RuntimeInfo (");
      using (printer.IndentCookie()) {
        printer.Print("loadedRuntimes = "); LoadedRuntimes.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }
  #endregion
}
