/*
 * Defines the protocol model for listing the machine's processes and the .NET runtimes loaded in
 * each, together with the data classes carried over it and their wire format.
 * DebuggerProcessAgentModel holds three members: a request that takes a bool and returns a
 * CalculateProcessesResult, a heartbeat call that carries no data, and a signal of error strings.
 * The public constructor identifies these members and binds them to a protocol under a lifetime. A
 * result holds a list of processes, each of a Windows, generic, inaccessible or unknown kind;
 * Windows and generic processes each hold a list of runtimes, which are desktop, core, UWP or
 * unknown. Every data class pairs a static Read delegate with a static Write delegate that must
 * visit fields in the same order, and the concrete classes compare and hash by value over all
 * their fields.
 */
namespace JetBrains.Platform.DebuggerAgent.Model {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Collections;
  using JetBrains.Collections.Viewable;
  using JetBrains.Core;
  using JetBrains.Lifetimes;
  using JetBrains.Annotations;
  using JetBrains.Rd;
  using JetBrains.Rd.Base;
  using JetBrains.Rd.Impl;
  using JetBrains.Rd.Tasks;
  using JetBrains.Rd.Util;
  using JetBrains.Serialization;
  /// <summary>
  /// <p>The CLR process enumerator's side of the model Rider binds for "Attach to process": Rider asks for the processes
  /// and answers the enumerator's heartbeat; the enumerator reports its errors.</p>
  /// </summary>
  public class DebuggerProcessAgentModel : RdExtBase {
    /// <summary>
    /// The request is a bool and the reply a CalculateProcessesResult; the model gives the bool no
    /// name beyond the parameter of the call itself.
    /// </summary>
    [NotNull]    private readonly RdCall<System.Boolean, CalculateProcessesResult> _CalculateProcesses;
    /// <summary>
    /// Both request and reply are Unit, so the call carries no data and only its completion is
    /// observable.
    /// </summary>
    [NotNull]    private readonly RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit> _HeartbeatPong;
    /// <summary>
    /// A one-way stream of strings with no reply, using the string reader and writer supplied by
    /// the parameterless constructor.
    /// </summary>
    [NotNull]    private readonly RdSignal<System.String> _LogError;
    /// <summary>
    /// The process request is handed out through IRdEndpoint, the interface for answering requests,
    /// while HeartbeatPong below is handed out as IRdCall, the interface for starting them.
    /// </summary>
    [NotNull]    public IRdEndpoint<System.Boolean, CalculateProcessesResult> CalculateProcesses {
      get {
        return _CalculateProcesses;
      }
    }
    /// <summary>
    /// Exposed as IRdCall, so code holding this model issues the heartbeat rather than handling it.
    /// </summary>
    [NotNull]    public IRdCall<JetBrains.Core.Unit, JetBrains.Core.Unit> HeartbeatPong {
      get {
        return _HeartbeatPong;
      }
    }
    [NotNull] public ISignal<System.String> LogError {
      get {
        return _LogError;
      }
    }
    
    #region Constructors
    
    /// <summary>
    /// Checks and stores the three members, marks each Async, and adds them to BindableChildren;
    /// nothing is attached to a protocol until the public constructor calls Bind, so this
    /// constructor alone gives an unbound model.
    /// </summary>
    private DebuggerProcessAgentModel([NotNull] RdCall<System.Boolean, CalculateProcessesResult> calculateProcesses, [NotNull] RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit> heartbeatPong, [NotNull] RdSignal<System.String> logError) {
      if (calculateProcesses == null) throw new ArgumentNullException("calculateProcesses");
      if (heartbeatPong == null) throw new ArgumentNullException("heartbeatPong");
      if (logError == null) throw new ArgumentNullException("logError");
      _CalculateProcesses = calculateProcesses;
      _HeartbeatPong = heartbeatPong;
      _LogError = logError;
      // Set in the constructor, before Bind in the public constructor attaches the members to the
      // protocol.
      _CalculateProcesses.Async = true;
      _HeartbeatPong.Async = true;
      _LogError.Async = true;
      
      // The keys are the names under which the base class holds each member; Print uses the same
      // three names, so rename both together.
      BindableChildren.Add(new KeyValuePair<string, object>("calculateProcesses", _CalculateProcesses));
      BindableChildren.Add(new KeyValuePair<string, object>("heartbeatPong", _HeartbeatPong));
      BindableChildren.Add(new KeyValuePair<string, object>("logError", _LogError));
    }
    
    /// <summary>
    /// Supplies each member's serializer pair: ReadBool and WriteBool for the request with
    /// CalculateProcessesResult for its reply, ReadVoid and WriteVoid on both sides of the
    /// heartbeat, and the string pair for the error signal.
    /// </summary>
    private DebuggerProcessAgentModel() : this(
      new RdCall<System.Boolean, CalculateProcessesResult>(Serializers.ReadBool, Serializers.WriteBool, CalculateProcessesResult.Read, CalculateProcessesResult.Write),
      new RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit>(Serializers.ReadVoid, Serializers.WriteVoid, Serializers.ReadVoid, Serializers.WriteVoid),
      new RdSignal<System.String>(Serializers.ReadString, Serializers.WriteString)
    ) {}
    #endregion
    #region Factory
    protected override long SerializationHash {get { return -5310420815478329467L; } }
    
    #endregion
    #region Registration
    /// <summary>
    /// Gives the base class the static registration method so the base can run it against the
    /// protocol's serializers.
    /// </summary>
    protected override Action<ISerializers> Register { get { return RegisterDeclaredTypesSerializers; }}
    
    /// <summary>
    /// Registers eight reader and writer pairs, one for each concrete kind including both _Unknown
    /// fallbacks, then passes this same method to RegisterToplevelOnce keyed by the model's type; a
    /// new subclass of RdProcessInfoBase or ProcessRuntimeInformation needs its own line alongside
    /// these.
    /// </summary>
    public static void RegisterDeclaredTypesSerializers( ISerializers serializers) {
      serializers.Register(GenericProcessInfo.Read, GenericProcessInfo.Write);
      serializers.Register(WindowsProcessInfo.Read, WindowsProcessInfo.Write);
      serializers.Register(InaccessibleProcessInfo.Read, InaccessibleProcessInfo.Write);
      serializers.Register(GenericCoreClrRuntime.Read, GenericCoreClrRuntime.Write);
      serializers.Register(DesktopClrRuntime.Read, DesktopClrRuntime.Write);
      serializers.Register(UwpCoreClrRuntime.Read, UwpCoreClrRuntime.Write);
      serializers.Register(RdProcessInfoBase_Unknown.Read, RdProcessInfoBase_Unknown.Write);
      serializers.Register(ProcessRuntimeInformation_Unknown.Read, ProcessRuntimeInformation_Unknown.Write);
      
      serializers.RegisterToplevelOnce( typeof(DebuggerProcessAgentModel), RegisterDeclaredTypesSerializers);
    }
    #endregion
    #region Primary Constructor
    /// <summary>
    /// The order is fixed: this() builds the members, Identify gives them ids derived from the root
    /// id mixed with the fixed model name, and only then does Bind attach them under the lifetime;
    /// both calls use the same name string.
    /// </summary>
    public DebuggerProcessAgentModel(Lifetime lifetime, IProtocol protocol) : this() {
      Identify(protocol.Identities, RdId.Root.Mix("DebuggerProcessAgentModel"));
      
      Bind(lifetime, protocol, "DebuggerProcessAgentModel");
    }
    
    #endregion
    #region Printable
    
    /// <summary>
    /// Prints each member's own form inside an indent cookie; the closing parenthesis is printed
    /// after the using block ends, so the indentation has already dropped back.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("DebuggerProcessAgentModel (");
      using (printer.IndentCookie()) {
        printer.Print("calculateProcesses = "); _CalculateProcesses.PrintEx(printer); printer.Println();
        printer.Print("heartbeatPong = "); _HeartbeatPong.PrintEx(printer); printer.Println();
        printer.Print("logError = "); _LogError.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    /// <summary>
    /// Renders the same Print output through a single-line printer, so ToString and Print stay in
    /// step.
    /// </summary>
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }
  
  #region Aux Entities
  /// <summary>
  /// <p>The processes of the machine, with the runtimes loaded in each.</p>
  /// </summary>
  public sealed class CalculateProcessesResult : IPrintable, IEquatable<CalculateProcessesResult> {
    /// <summary>
    /// The order of the list is significant, because Equals compares it element by element.
    /// </summary>
    [NotNull] public List<RdProcessInfoBase> Processes {get; private set;}
    
    /// <summary>
    /// A null list throws; an empty list is accepted and stands for a result with no processes.
    /// </summary>
    public CalculateProcessesResult([NotNull] List<RdProcessInfoBase> processes) {
      if (processes == null) throw new ArgumentNullException("processes");
      Processes = processes;
    }
    public void Deconstruct([NotNull] out List<RdProcessInfoBase> processes) {
      processes = Processes;
    }
    
    /// <summary>
    /// Built once when the type initializes, from the base class's polymorphic delegates, so each
    /// element is read or written according to its concrete kind.
    /// </summary>
    public static CtxReadDelegate<List<RdProcessInfoBase>> ReadRdProcessInfoBaseList = SerializersEx.List<RdProcessInfoBase>(RdProcessInfoBase.Read);
    public static CtxWriteDelegate<List<RdProcessInfoBase>> WriteRdProcessInfoBaseList = SerializersEx.List<RdProcessInfoBase>(RdProcessInfoBase.Write);
    /// <summary>
    /// Reads the list and wraps it, in the same single-field shape that Write emits.
    /// </summary>
    public static CtxReadDelegate<CalculateProcessesResult> Read = (__id, __reader) => {
      var processes = ReadRdProcessInfoBaseList(__id, __reader);
      return new CalculateProcessesResult(processes);
    };
    public static CtxWriteDelegate<CalculateProcessesResult> Write = (__id, __writer, __value) => {
      WriteRdProcessInfoBaseList(__id, __writer, __value.Processes);
    };
    
    #region Equals
    
    /// <summary>
    /// The exact-type check means an instance of any other type never compares equal, even if its
    /// fields match; matching objects go on to the typed overload.
    /// </summary>
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((CalculateProcessesResult) obj);
    }
    
    /// <summary>
    /// SequenceEqual makes order count: a result holding [A, B] does not equal one holding [B, A].
    /// </summary>
    public bool Equals(CalculateProcessesResult other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Processes.SequenceEqual(other.Processes);
    }
    #endregion
    #region Hash code
    
    /// <summary>
    /// With one field, __r is 0 * 31 + x, so the hash is just the list's content hash.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Processes.ContentHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("CalculateProcessesResult (");
      using (printer.IndentCookie()) {
        printer.Print("processes = "); Processes.PrintEx(printer); printer.Println();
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
  
  
  /// <summary>
  /// <p>A process of the machine.</p>
  /// </summary>
  public abstract class RdProcessInfoBase : IPrintable {
    /// <summary>
    /// The pid is stored unchecked, so any int, including zero or a negative number, is accepted.
    /// </summary>
    public int Pid {get; private set;}
    [NotNull] public String Name {get; private set;}
    
    /// <summary>
    /// Only name is null-checked; subclasses pass pid and name last to this constructor and also
    /// write them last.
    /// </summary>
    protected RdProcessInfoBase(int pid, [NotNull] String name) {
      if (name == null) throw new ArgumentNullException("name");
      Pid = pid;
      Name = name;
    }
    
    /// <summary>
    /// ReadAbstract receives RdProcessInfoBase_Unknown.Read as its fallback reader, and the
    /// base-typed Write hands every value to Polymorphic; lists of processes are serialized through
    /// these two delegates.
    /// </summary>
    public static CtxReadDelegate<RdProcessInfoBase> Read = Polymorphic<RdProcessInfoBase>.ReadAbstract(RdProcessInfoBase_Unknown.Read);
    public static CtxWriteDelegate<RdProcessInfoBase> Write = Polymorphic<RdProcessInfoBase>.Write;
    
    public abstract void Print(PrettyPrinter printer);
  }
  
  
  /// <summary>
  /// A concrete kind that carries only the base fields; the fallback reader given to the base's
  /// ReadAbstract builds it, reading pid and then name.
  /// </summary>
  public sealed class RdProcessInfoBase_Unknown : RdProcessInfoBase, IEquatable<RdProcessInfoBase_Unknown> {
    
    public RdProcessInfoBase_Unknown(int pid, [NotNull] String name) : base (pid, name) {
    }
    public void Deconstruct(out int pid, [NotNull] out String name) {
      pid = Pid;
      name = Name;
    }
    
    /// <summary>
    /// Hides the base's polymorphic Read; this reader takes only pid and then name, with no kind
    /// information, so it must be paired with this class's Write.
    /// </summary>
    public static new CtxReadDelegate<RdProcessInfoBase_Unknown> Read = (__id, __reader) => {
      var pid = __reader.ReadInt();
      var name = __reader.ReadString();
      return new RdProcessInfoBase_Unknown(pid, name);
    };
    public static new CtxWriteDelegate<RdProcessInfoBase_Unknown> Write = (__id, __writer, __value) => {
      __writer.Write(__value.Pid);
      __writer.Write(__value.Name);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((RdProcessInfoBase_Unknown) obj);
    }
    
    public bool Equals(RdProcessInfoBase_Unknown other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The names are compared with string ==, so they must match exactly, character for
      // character.
      return Pid == other.Pid && Name == other.Name;
    }
    #endregion
    #region Hash code
    
    /// <summary>
    /// For example, Pid 42 and a name hash h give __r = 42 after the first step and then 42 * 31 +
    /// h = 1302 + h; unchecked lets that sum wrap around instead of throwing.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Pid.GetHashCode();
        __r = __r * 31 + Name.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("RdProcessInfoBase_Unknown (");
      using (printer.IndentCookie()) {
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
  
  
  /// <summary>
  /// <p>A process on Linux or macOS.</p>
  /// </summary>
  public sealed class GenericProcessInfo : RdProcessInfoBase, IEquatable<GenericProcessInfo> {
    /// <summary>
    /// Required here, whereas the Windows kind allows a null command line.
    /// </summary>
    [NotNull] public String CommandLine {get; private set;}
    [NotNull] public List<ProcessRuntimeInformation> Runtimes {get; private set;}
    
    /// <summary>
    /// Parameters take this class's own fields first and pid and name last, the same order that
    /// Read and Write use on the wire.
    /// </summary>
    public GenericProcessInfo([NotNull] String commandLine, [NotNull] List<ProcessRuntimeInformation> runtimes, int pid, [NotNull] String name) : base (pid, name) {
      if (commandLine == null) throw new ArgumentNullException("commandLine");
      if (runtimes == null) throw new ArgumentNullException("runtimes");
      CommandLine = commandLine;
      Runtimes = runtimes;
    }
    public void Deconstruct([NotNull] out String commandLine, [NotNull] out List<ProcessRuntimeInformation> runtimes, out int pid, [NotNull] out String name) {
      commandLine = CommandLine;
      runtimes = Runtimes;
      pid = Pid;
      name = Name;
    }
    
    /// <summary>
    /// Each element goes through ProcessRuntimeInformation's polymorphic delegates;
    /// WindowsProcessInfo builds its own identical pair.
    /// </summary>
    public static CtxReadDelegate<List<ProcessRuntimeInformation>> ReadProcessRuntimeInformationList = SerializersEx.List<ProcessRuntimeInformation>(ProcessRuntimeInformation.Read);
    public static CtxWriteDelegate<List<ProcessRuntimeInformation>> WriteProcessRuntimeInformationList = SerializersEx.List<ProcessRuntimeInformation>(ProcessRuntimeInformation.Write);
    /// <summary>
    /// Fields are read as commandLine, runtimes, pid and name, the order Write emits; reordering
    /// one side without the other shifts every later field.
    /// </summary>
    public static new CtxReadDelegate<GenericProcessInfo> Read = (__id, __reader) => {
      var commandLine = __reader.ReadString();
      var runtimes = ReadProcessRuntimeInformationList(__id, __reader);
      var pid = __reader.ReadInt();
      var name = __reader.ReadString();
      return new GenericProcessInfo(commandLine, runtimes, pid, name);
    };
    public static new CtxWriteDelegate<GenericProcessInfo> Write = (__id, __writer, __value) => {
      __writer.Write(__value.CommandLine);
      WriteProcessRuntimeInformationList(__id, __writer, __value.Runtimes);
      __writer.Write(__value.Pid);
      __writer.Write(__value.Name);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((GenericProcessInfo) obj);
    }
    
    public bool Equals(GenericProcessInfo other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Runtimes are compared with SequenceEqual, so the same runtimes in a different order make
      // two processes unequal.
      return CommandLine == other.CommandLine && Runtimes.SequenceEqual(other.Runtimes) && Pid == other.Pid && Name == other.Name;
    }
    #endregion
    #region Hash code
    
    /// <summary>
    /// The four fields fold as ((c * 31 + r) * 31 + pid) * 31 + n, starting from 0; unchecked lets
    /// the products wrap on overflow.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + CommandLine.GetHashCode();
        __r = __r * 31 + Runtimes.ContentHashCode();
        __r = __r * 31 + Pid.GetHashCode();
        __r = __r * 31 + Name.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("GenericProcessInfo (");
      using (printer.IndentCookie()) {
        printer.Print("commandLine = "); CommandLine.PrintEx(printer); printer.Println();
        printer.Print("runtimes = "); Runtimes.PrintEx(printer); printer.Println();
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
  
  
  /// <summary>
  /// <p>A process on Windows, with the title of its main window, its user and its bitness.</p>
  /// </summary>
  public sealed class WindowsProcessInfo : RdProcessInfoBase, IEquatable<WindowsProcessInfo> {
    [NotNull] public String Title {get; private set;}
    [NotNull] public String User {get; private set;}
    public PlatformKind Platform {get; private set;}
    /// <summary>
    /// The only nullable field in the model: the constructor does not check it, Equals compares it
    /// through the static Equals, and the hash counts a null as 0.
    /// </summary>
    [CanBeNull] public String CommandLine {get; private set;}
    [NotNull] public List<ProcessRuntimeInformation> Runtimes {get; private set;}
    
    /// <summary>
    /// Title, user and runtimes must be non-null; commandLine may be null, and platform is any
    /// PlatformKind value.
    /// </summary>
    public WindowsProcessInfo([NotNull] String title, [NotNull] String user, PlatformKind platform, [CanBeNull] String commandLine, [NotNull] List<ProcessRuntimeInformation> runtimes, int pid, [NotNull] String name) : base (pid, name) {
      if (title == null) throw new ArgumentNullException("title");
      if (user == null) throw new ArgumentNullException("user");
      if (runtimes == null) throw new ArgumentNullException("runtimes");
      Title = title;
      User = user;
      Platform = platform;
      CommandLine = commandLine;
      Runtimes = runtimes;
    }
    public void Deconstruct([NotNull] out String title, [NotNull] out String user, out PlatformKind platform, [CanBeNull] out String commandLine, [NotNull] out List<ProcessRuntimeInformation> runtimes, out int pid, [NotNull] out String name) {
      title = Title;
      user = User;
      platform = Platform;
      commandLine = CommandLine;
      runtimes = Runtimes;
      pid = Pid;
      name = Name;
    }
    
    public static CtxReadDelegate<List<ProcessRuntimeInformation>> ReadProcessRuntimeInformationList = SerializersEx.List<ProcessRuntimeInformation>(ProcessRuntimeInformation.Read);
    public static CtxWriteDelegate<List<ProcessRuntimeInformation>> WriteProcessRuntimeInformationList = SerializersEx.List<ProcessRuntimeInformation>(ProcessRuntimeInformation.Write);
    /// <summary>
    /// Platform arrives as an int and is cast back; a number other than 0, 1 or 2 becomes an
    /// undeclared PlatformKind value without an error.
    /// </summary>
    public static new CtxReadDelegate<WindowsProcessInfo> Read = (__id, __reader) => {
      var title = __reader.ReadString();
      var user = __reader.ReadString();
      var platform = (PlatformKind)__reader.ReadInt();
      var commandLine = __reader.ReadString();
      var runtimes = ReadProcessRuntimeInformationList(__id, __reader);
      var pid = __reader.ReadInt();
      var name = __reader.ReadString();
      return new WindowsProcessInfo(title, user, platform, commandLine, runtimes, pid, name);
    };
    public static new CtxWriteDelegate<WindowsProcessInfo> Write = (__id, __writer, __value) => {
      __writer.Write(__value.Title);
      __writer.Write(__value.User);
      // Written as the underlying int, here Unknown 0, X86 1 and X64 2, so reordering the enum's
      // members changes the numbers that are sent.
      __writer.Write((int)__value.Platform);
      __writer.Write(__value.CommandLine);
      WriteProcessRuntimeInformationList(__id, __writer, __value.Runtimes);
      __writer.Write(__value.Pid);
      __writer.Write(__value.Name);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((WindowsProcessInfo) obj);
    }
    
    public bool Equals(WindowsProcessInfo other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The static Equals(object, object) makes two null command lines equal and a null one
      // unequal to any string; every other field is compared directly.
      return Title == other.Title && User == other.User && Platform == other.Platform && Equals(CommandLine, other.CommandLine) && Runtimes.SequenceEqual(other.Runtimes) && Pid == other.Pid && Name == other.Name;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Title.GetHashCode();
        __r = __r * 31 + User.GetHashCode();
        __r = __r * 31 + (int) Platform;
        // A null command line adds 0, so after this step __r is the previous value times 31.
        __r = __r * 31 + (CommandLine != null ? CommandLine.GetHashCode() : 0);
        __r = __r * 31 + Runtimes.ContentHashCode();
        __r = __r * 31 + Pid.GetHashCode();
        __r = __r * 31 + Name.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("WindowsProcessInfo (");
      using (printer.IndentCookie()) {
        printer.Print("title = "); Title.PrintEx(printer); printer.Println();
        printer.Print("user = "); User.PrintEx(printer); printer.Println();
        printer.Print("platform = "); Platform.PrintEx(printer); printer.Println();
        printer.Print("commandLine = "); CommandLine.PrintEx(printer); printer.Println();
        printer.Print("runtimes = "); Runtimes.PrintEx(printer); printer.Println();
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
  
  
  /// <summary>
  /// <p>A process that cannot be opened.</p>
  /// </summary>
  public sealed class InaccessibleProcessInfo : RdProcessInfoBase, IEquatable<InaccessibleProcessInfo> {
    
    /// <summary>
    /// Has the same pid-and-name shape as RdProcessInfoBase_Unknown but is a separate type, so
    /// Equals(object) never matches an instance of one against the other.
    /// </summary>
    public InaccessibleProcessInfo(int pid, [NotNull] String name) : base (pid, name) {
    }
    public void Deconstruct(out int pid, [NotNull] out String name) {
      pid = Pid;
      name = Name;
    }
    
    public static new CtxReadDelegate<InaccessibleProcessInfo> Read = (__id, __reader) => {
      var pid = __reader.ReadInt();
      var name = __reader.ReadString();
      return new InaccessibleProcessInfo(pid, name);
    };
    public static new CtxWriteDelegate<InaccessibleProcessInfo> Write = (__id, __writer, __value) => {
      __writer.Write(__value.Pid);
      __writer.Write(__value.Name);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((InaccessibleProcessInfo) obj);
    }
    
    public bool Equals(InaccessibleProcessInfo other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Pid == other.Pid && Name == other.Name;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Pid.GetHashCode();
        __r = __r * 31 + Name.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("InaccessibleProcessInfo (");
      using (printer.IndentCookie()) {
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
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
  
  
  /// <summary>
  /// <p>A runtime loaded in a process.</p>
  /// </summary>
  public abstract class ProcessRuntimeInformation : IPrintable {
    
    protected ProcessRuntimeInformation() {
    }
    
    /// <summary>
    /// As with processes, ReadAbstract gets this type's _Unknown reader as its fallback, and
    /// writing goes through Polymorphic.
    /// </summary>
    public static CtxReadDelegate<ProcessRuntimeInformation> Read = Polymorphic<ProcessRuntimeInformation>.ReadAbstract(ProcessRuntimeInformation_Unknown.Read);
    public static CtxWriteDelegate<ProcessRuntimeInformation> Write = Polymorphic<ProcessRuntimeInformation>.Write;
    
    public abstract void Print(PrettyPrinter printer);
  }
  
  
  public sealed class ProcessRuntimeInformation_Unknown : ProcessRuntimeInformation, IEquatable<ProcessRuntimeInformation_Unknown> {
    
    /// <summary>
    /// Has no fields, so every instance equals every other, hashes to 0, and is written as no bytes
    /// of its own.
    /// </summary>
    public ProcessRuntimeInformation_Unknown() : base () {
    }
    
    /// <summary>
    /// Consumes nothing from the reader and returns a fresh instance.
    /// </summary>
    public static new CtxReadDelegate<ProcessRuntimeInformation_Unknown> Read = (__id, __reader) => {
      return new ProcessRuntimeInformation_Unknown();
    };
    public static new CtxWriteDelegate<ProcessRuntimeInformation_Unknown> Write = (__id, __writer, __value) => {
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ProcessRuntimeInformation_Unknown) obj);
    }
    
    public bool Equals(ProcessRuntimeInformation_Unknown other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Any non-null instance of exactly this type is equal to any other.
      return true;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("ProcessRuntimeInformation_Unknown (");
      using (printer.IndentCookie()) {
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
  
  
  /// <summary>
  /// <p>.NET Core, or .NET 5 and later.</p>
  /// </summary>
  public sealed class GenericCoreClrRuntime : ProcessRuntimeInformation, IEquatable<GenericCoreClrRuntime> {
    
    /// <summary>
    /// Has the same empty shape as UwpCoreClrRuntime and ProcessRuntimeInformation_Unknown; only
    /// the type tells them apart, so the kind must be recorded outside these empty Read and Write
    /// delegates.
    /// </summary>
    public GenericCoreClrRuntime() : base () {
    }
    
    public static new CtxReadDelegate<GenericCoreClrRuntime> Read = (__id, __reader) => {
      return new GenericCoreClrRuntime();
    };
    public static new CtxWriteDelegate<GenericCoreClrRuntime> Write = (__id, __writer, __value) => {
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((GenericCoreClrRuntime) obj);
    }
    
    public bool Equals(GenericCoreClrRuntime other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return true;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("GenericCoreClrRuntime (");
      using (printer.IndentCookie()) {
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
  
  
  /// <summary>
  /// <p>.NET Framework, of the given version.</p>
  /// </summary>
  public sealed class DesktopClrRuntime : ProcessRuntimeInformation, IEquatable<DesktopClrRuntime> {
    [NotNull] public String Version {get; private set;}
    
    /// <summary>
    /// Any non-null string is accepted as the version, with no check of its format.
    /// </summary>
    public DesktopClrRuntime([NotNull] String version) : base () {
      if (version == null) throw new ArgumentNullException("version");
      Version = version;
    }
    public void Deconstruct([NotNull] out String version) {
      version = Version;
    }
    
    public static new CtxReadDelegate<DesktopClrRuntime> Read = (__id, __reader) => {
      var version = __reader.ReadString();
      return new DesktopClrRuntime(version);
    };
    public static new CtxWriteDelegate<DesktopClrRuntime> Write = (__id, __writer, __value) => {
      __writer.Write(__value.Version);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((DesktopClrRuntime) obj);
    }
    
    public bool Equals(DesktopClrRuntime other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The strings are compared exactly, so the same version written with an extra component or
      // different spacing compares unequal.
      return Version == other.Version;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Version.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("DesktopClrRuntime (");
      using (printer.IndentCookie()) {
        printer.Print("version = "); Version.PrintEx(printer); printer.Println();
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
  
  
  /// <summary>
  /// <p>The .NET Core of a UWP application.</p>
  /// </summary>
  public sealed class UwpCoreClrRuntime : ProcessRuntimeInformation, IEquatable<UwpCoreClrRuntime> {
    
    /// <summary>
    /// Has no fields, so, like the other empty runtimes, its instances are all equal, hash to 0 and
    /// write no bytes of their own.
    /// </summary>
    public UwpCoreClrRuntime() : base () {
    }
    
    public static new CtxReadDelegate<UwpCoreClrRuntime> Read = (__id, __reader) => {
      return new UwpCoreClrRuntime();
    };
    public static new CtxWriteDelegate<UwpCoreClrRuntime> Write = (__id, __writer, __value) => {
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((UwpCoreClrRuntime) obj);
    }
    
    public bool Equals(UwpCoreClrRuntime other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return true;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("UwpCoreClrRuntime (");
      using (printer.IndentCookie()) {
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
  
    /// <summary>
    /// The members take implicit values 0, 1 and 2 in declaration order, and WindowsProcessInfo
    /// reads and writes them as those ints.
    /// </summary>
    public enum PlatformKind {
    Unknown,
    X86,
    X64
  }
  #endregion
}
