// The dotTrace plug-in's Rider model (generated style) beside DotTraceHost: what the backend and the frontend exchange on
// the profiling sessions, the processes to attach to, the profiling configurations dialog, the snapshot list, the opened
// snapshots and their flame graphs.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.Rider.Model
{
  /// <summary>The state of a profiled process in the session.</summary>
  public enum RdControllerProcessStatus {
    /// <summary>
    /// The members have no explicit values, so they count up from Working as 0 to Error as 5 in
    /// declaration order. RdControllerProcess sends a status as that int and casts the int back on
    /// arrival, so inserting or reordering members changes what both ends mean by each number.
    /// </summary>
    Working,
    Queued,
    Saving,
    Success,
    Dropped,
    Error
  }

  /// <summary>The state of a snapshot taken in the session.</summary>
  public enum RdControllerSnapshotStatus {
    /// <summary>
    /// Waiting is 0, Downloading 1, Success 2 and Purged 3. RdControllerSnapshot writes and reads
    /// the status as this int, so the order here is part of what both ends must share.
    /// </summary>
    Waiting,
    Downloading,
    Success,
    Purged
  }

  /// <summary>What the frontend asks of the profiler cores of the session.</summary>
  public enum ProfilerCoreCommand {
    /// <summary>
    /// Sent as its int position by RdCoreCommand and by DotTraceActiveSession's session command
    /// signal: TakeTimeline is 0 and Kill is 9. A member inserted anywhere but the end renumbers
    /// every member after it, so an older peer would read a different command.
    /// </summary>
    TakeTimeline,
    TakeSnapshot,
    StartNewSession,
    EndCurrentSession,
    /// <summary>
    /// Only the position of this member crosses the wire, so renaming it changes source that refers
    /// to it but no value either end sends.
    /// </summary>
    StartSamplingSerivce,
    StopSamplingService,
    ShowLogForProcess,
    Detach,
    Drop,
    Kill
  }

  /// <summary>How a flame graph node is drawn.</summary>
  public enum Flags {
    /// <summary>
    /// Default is 0 and System is 1. FlameGraphNodeMetadata writes the value as this int and casts
    /// whatever int arrives back to Flags, and the cast itself does not check that the int names a
    /// member.
    /// </summary>
    Default,
    System
  }

  /// <summary>A process that can be attached to, with its runtime as `type/version`.</summary>
  public sealed class RdProfilingCore : IPrintable, IEquatable<RdProfilingCore> {
    [NotNull] public string ProcessName {get; private set;}
    [NotNull] public string CommandLine {get; private set;}
    public int Pid {get; private set;}
    [NotNull] public string Description {get; private set;}
    [NotNull] public string Version {get; private set;}
    [NotNull] public string UserName {get; private set;}

    /// <summary>
    /// Throws ArgumentNullException for any of the five strings being null, so every instance
    /// carries five non-null strings, including one that Read builds, because Read passes what it
    /// got straight into this constructor. Pid gets no sign or range check.
    /// </summary>
    public RdProfilingCore(string processName, string commandLine, int pid, string description, string version, string userName) {
      if (processName == null) throw new ArgumentNullException("processName");
      if (commandLine == null) throw new ArgumentNullException("commandLine");
      if (description == null) throw new ArgumentNullException("description");
      if (version == null) throw new ArgumentNullException("version");
      if (userName == null) throw new ArgumentNullException("userName");
      ProcessName = processName;
      CommandLine = commandLine;
      Pid = pid;
      Description = description;
      Version = version;
      UserName = userName;
    }
    /// <summary>
    /// Reads the six fields in exactly the order Write puts them: process name, command line, pid,
    /// description, version, user name. The two lambdas must change together, because a field added
    /// or moved on one side shifts every later field the other side reads.
    /// </summary>
    public static CtxReadDelegate<RdProfilingCore> Read = (ctx, reader) => {
      var processName = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var commandLine = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var pid = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var description = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var version = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var userName = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      return new RdProfilingCore(processName, commandLine, pid, description, version, userName);
    };
    /// <summary>
    /// Writes no type tag, field names or count, so the bytes only make sense to a reader that
    /// expects this exact sequence.
    /// </summary>
    public static CtxWriteDelegate<RdProfilingCore> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.ProcessName);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.CommandLine);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Pid);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Description);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Version);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.UserName);
    };
    /// <summary>
    /// Compares all six fields by value through the static object.Equals, so strings compare by
    /// content. A reference match returns true without comparing fields, and a null argument is
    /// never equal.
    /// </summary>
    public bool Equals(RdProfilingCore other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(ProcessName, other.ProcessName) && Equals(CommandLine, other.CommandLine) && Equals(Pid, other.Pid) && Equals(Description, other.Description) && Equals(Version, other.Version) && Equals(UserName, other.UserName));
    /// <summary>
    /// The as cast turns any argument that is not an RdProfilingCore, null included, into null,
    /// which the typed Equals then rejects.
    /// </summary>
    public override bool Equals(object obj) => Equals(obj as RdProfilingCore);
    /// <summary>
    /// Folds each field into hash = hash * 31 + fieldHash in declaration order, wrapping on
    /// overflow inside unchecked. Every field that Equals compares is folded in, so equal cores
    /// always produce equal hashes.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (ProcessName != null ? ProcessName.GetHashCode() : 0); hash = hash * 31 + (CommandLine != null ? CommandLine.GetHashCode() : 0); hash = hash * 31 + Pid.GetHashCode(); hash = hash * 31 + (Description != null ? Description.GetHashCode() : 0); hash = hash * 31 + (Version != null ? Version.GetHashCode() : 0); hash = hash * 31 + (UserName != null ? UserName.GetHashCode() : 0); return hash; } }
    /// <summary>
    /// Prints a block that starts with the type name and an open parenthesis. Each field follows on
    /// its own indented line as name = value, and a closing parenthesis ends it.
    /// </summary>
    public void Print(PrettyPrinter printer) {
      printer.Println("RdProfilingCore (");
      using (printer.IndentCookie()) {
        printer.Print("processName = "); ProcessName.PrintEx(printer); printer.Println();
        printer.Print("commandLine = "); CommandLine.PrintEx(printer); printer.Println();
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("description = "); Description.PrintEx(printer); printer.Println();
        printer.Print("version = "); Version.PrintEx(printer); printer.Println();
        printer.Print("userName = "); UserName.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    /// <summary>
    /// Runs the same Print through a single-line printer, so the string shows every field, the
    /// command line and user name included.
    /// </summary>
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>An environment variable of the run configuration.</summary>
  public sealed class EnvironmentVariable : IPrintable, IEquatable<EnvironmentVariable> {
    [NotNull] public string Key {get; private set;}
    [NotNull] public string Value {get; private set;}

    /// <summary>
    /// Both key and value must be non-null. Nothing here rejects an empty key or a repeated one, so
    /// a DotTraceProfileRequest's list may hold both.
    /// </summary>
    public EnvironmentVariable(string key, string value) {
      if (key == null) throw new ArgumentNullException("key");
      if (value == null) throw new ArgumentNullException("value");
      Key = key;
      Value = value;
    }
    /// <summary>
    /// Reads key then value, the order Write uses. Both are plain strings, so swapping the order on
    /// one side only would not fail: keys and values would simply trade places.
    /// </summary>
    public static CtxReadDelegate<EnvironmentVariable> Read = (ctx, reader) => {
      var key = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var value = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      return new EnvironmentVariable(key, value);
    };
    public static CtxWriteDelegate<EnvironmentVariable> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Key);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Value);
    };
    /// <summary>
    /// Compares key and value by string content. Two variables with the same key but different
    /// values are not equal.
    /// </summary>
    public bool Equals(EnvironmentVariable other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Key, other.Key) && Equals(Value, other.Value));
    public override bool Equals(object obj) => Equals(obj as EnvironmentVariable);
    /// <summary>
    /// With Key hashing to k and Value to v, the fold gives (0 * 31 + k) * 31 + v, which is 31k +
    /// v, wrapping on overflow. Swapping key and value therefore usually changes the hash.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Key != null ? Key.GetHashCode() : 0); hash = hash * 31 + (Value != null ? Value.GetHashCode() : 0); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("EnvironmentVariable (");
      using (printer.IndentCookie()) {
        printer.Print("key = "); Key.PrintEx(printer); printer.Println();
        printer.Print("value = "); Value.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A run configuration to profile.</summary>
  public sealed class DotTraceProfileRequest : IPrintable, IEquatable<DotTraceProfileRequest> {
    [NotNull] public string Path {get; private set;}
    [NotNull] public string WorkDir {get; private set;}
    [NotNull] public string Arguments {get; private set;}
    public bool UseExternalConsole {get; private set;}
    [CanBeNull] public ProjectProperties ProjectProperties {get; private set;}
    [NotNull] public List<EnvironmentVariable> EnvironmentVariables {get; private set;}

    /// <summary>
    /// ProjectProperties alone may be null; the three strings and the environment list are checked.
    /// The list reference is stored as given, so later changes the caller makes to that list show
    /// through this request and its equality.
    /// </summary>
    public DotTraceProfileRequest(string path, string workDir, string arguments, bool useExternalConsole, ProjectProperties projectProperties, List<EnvironmentVariable> environmentVariables) {
      if (path == null) throw new ArgumentNullException("path");
      if (workDir == null) throw new ArgumentNullException("workDir");
      if (arguments == null) throw new ArgumentNullException("arguments");
      if (environmentVariables == null) throw new ArgumentNullException("environmentVariables");
      Path = path;
      WorkDir = workDir;
      Arguments = arguments;
      UseExternalConsole = useExternalConsole;
      ProjectProperties = projectProperties;
      EnvironmentVariables = environmentVariables;
    }
    /// <summary>
    /// Wrap ProjectProperties' own reader and writer with NullableClass so the optional field's
    /// null case can be sent. Read and Write call these wrappers instead of the type's plain
    /// delegates.
    /// </summary>
    public static CtxReadDelegate<ProjectProperties> ReadProjectPropertiesNullable = JetBrains.Rider.Model.ProjectProperties.Read.NullableClass();
    public static CtxWriteDelegate<ProjectProperties> WriteProjectPropertiesNullable = JetBrains.Rider.Model.ProjectProperties.Write.NullableClass();
    /// <summary>
    /// Build list serializers from EnvironmentVariable's delegates once, while this class's static
    /// fields are set up. Reading EnvironmentVariable.Read and Write here runs that class's static
    /// initializers first, so the delegates are already assigned when they are captured.
    /// </summary>
    public static CtxReadDelegate<List<EnvironmentVariable>> ReadEnvironmentVariableList = SerializersEx.List<EnvironmentVariable>(JetBrains.Rider.Model.EnvironmentVariable.Read);
    public static CtxWriteDelegate<List<EnvironmentVariable>> WriteEnvironmentVariableList = SerializersEx.List<EnvironmentVariable>(JetBrains.Rider.Model.EnvironmentVariable.Write);
    /// <summary>
    /// Field order is path, working directory, arguments, the external-console flag, the nullable
    /// project properties, then the variable list. Write emits the same sequence.
    /// </summary>
    public static CtxReadDelegate<DotTraceProfileRequest> Read = (ctx, reader) => {
      var path = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var workDir = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var arguments = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var useExternalConsole = JetBrains.Rd.Impl.Serializers.ReadBool(ctx, reader);
      var projectProperties = ReadProjectPropertiesNullable(ctx, reader);
      var environmentVariables = ReadEnvironmentVariableList(ctx, reader);
      return new DotTraceProfileRequest(path, workDir, arguments, useExternalConsole, projectProperties, environmentVariables);
    };
    /// <summary>
    /// Writes the flag as a bool between the strings and the nullable properties. Moving any single
    /// write here without the matching read makes the reader interpret every later field wrongly.
    /// </summary>
    public static CtxWriteDelegate<DotTraceProfileRequest> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Path);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.WorkDir);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Arguments);
      JetBrains.Rd.Impl.Serializers.WriteBool(ctx, writer, value.UseExternalConsole);
      WriteProjectPropertiesNullable(ctx, writer, value.ProjectProperties);
      WriteEnvironmentVariableList(ctx, writer, value.EnvironmentVariables);
    };
    /// <summary>
    /// The environment list compares with SequenceEqual, so two requests with the same variables in
    /// a different order are not equal. ProjectProperties compares through its own Equals, and two
    /// null values count as equal.
    /// </summary>
    public bool Equals(DotTraceProfileRequest other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Path, other.Path) && Equals(WorkDir, other.WorkDir) && Equals(Arguments, other.Arguments) && Equals(UseExternalConsole, other.UseExternalConsole) && Equals(ProjectProperties, other.ProjectProperties) && EnvironmentVariables.SequenceEqual(other.EnvironmentVariables));
    public override bool Equals(object obj) => Equals(obj as DotTraceProfileRequest);
    /// <summary>
    /// Leaves the environment list out of the fold. Requests that Equals accepts still hash alike,
    /// because the list only narrows equality further. For example, two requests that differ only
    /// in their variables share a hash yet are not equal.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Path != null ? Path.GetHashCode() : 0); hash = hash * 31 + (WorkDir != null ? WorkDir.GetHashCode() : 0); hash = hash * 31 + (Arguments != null ? Arguments.GetHashCode() : 0); hash = hash * 31 + UseExternalConsole.GetHashCode(); hash = hash * 31 + (ProjectProperties != null ? ProjectProperties.GetHashCode() : 0); return hash; } }
    /// <summary>
    /// Prints the nested project properties and the variable list through their own PrintEx, inside
    /// the indented block.
    /// </summary>
    public void Print(PrettyPrinter printer) {
      printer.Println("DotTraceProfileRequest (");
      using (printer.IndentCookie()) {
        printer.Print("path = "); Path.PrintEx(printer); printer.Println();
        printer.Print("workDir = "); WorkDir.PrintEx(printer); printer.Println();
        printer.Print("arguments = "); Arguments.PrintEx(printer); printer.Println();
        printer.Print("useExternalConsole = "); UseExternalConsole.PrintEx(printer); printer.Println();
        printer.Print("projectProperties = "); ProjectProperties.PrintEx(printer); printer.Println();
        printer.Print("environmentVariables = "); EnvironmentVariables.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A process to attach to.</summary>
  public sealed class DotTraceAttachRequest : IPrintable, IEquatable<DotTraceAttachRequest> {
    public int Pid {get; private set;}

    /// <summary>
    /// The pid is stored as given with no check, so a negative or stale pid is passed on exactly as
    /// sent.
    /// </summary>
    public DotTraceAttachRequest(int pid) {
      Pid = pid;
    }
    /// <summary>
    /// Only the pid crosses the wire, as one int read and written in the same place.
    /// </summary>
    public static CtxReadDelegate<DotTraceAttachRequest> Read = (ctx, reader) => {
      var pid = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      return new DotTraceAttachRequest(pid);
    };
    public static CtxWriteDelegate<DotTraceAttachRequest> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Pid);
    };
    public bool Equals(DotTraceAttachRequest other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Pid, other.Pid));
    public override bool Equals(object obj) => Equals(obj as DotTraceAttachRequest);
    /// <summary>
    /// With one field the fold is 0 * 31 + Pid.GetHashCode(), and an int hashes to itself. A
    /// request for pid 1234 therefore hashes to 1234.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + Pid.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("DotTraceAttachRequest (");
      using (printer.IndentCookie()) {
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>The Unity editor to profile: its version, the process of the one running, the path where it was found.</summary>
  public sealed class DotTraceUnityProfileRequest : IPrintable, IEquatable<DotTraceUnityProfileRequest> {
    [CanBeNull] public string Version {get; private set;}
    public int? Pid {get; private set;}
    [CanBeNull] public string HeuristicPath {get; private set;}
    [NotNull] public string Arguments {get; private set;}

    /// <summary>
    /// Only Arguments is required. Version, Pid and HeuristicPath may each be absent, as the
    /// attributes and the nullable int allow.
    /// </summary>
    public DotTraceUnityProfileRequest(string version, int? pid, string heuristicPath, string arguments) {
      if (arguments == null) throw new ArgumentNullException("arguments");
      Version = version;
      Pid = pid;
      HeuristicPath = heuristicPath;
      Arguments = arguments;
    }
    /// <summary>
    /// Encodes int? as a bool presence flag, followed by the value only when one is present. Null
    /// becomes the single flag false, while 42 becomes true then 42. The reader takes the flag
    /// first and reads the int only if the flag was true, so the two lambdas must stay paired.
    /// </summary>
    public static CtxReadDelegate<int?> ReadIntNullable = (ctx, reader) => reader.ReadBool() ? JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader) : (int?) null;
    public static CtxWriteDelegate<int?> WriteIntNullable = (ctx, writer, value) => { writer.Write(value.HasValue); if (value.HasValue) JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Value); };
    /// <summary>
    /// The sequence is version, pid in its flagged form, path, then arguments. Write emits the same
    /// order, and the two optional strings go through the same ReadString and WriteString as the
    /// required one.
    /// </summary>
    public static CtxReadDelegate<DotTraceUnityProfileRequest> Read = (ctx, reader) => {
      var version = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var pid = ReadIntNullable(ctx, reader);
      var heuristicPath = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var arguments = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      return new DotTraceUnityProfileRequest(version, pid, heuristicPath, arguments);
    };
    public static CtxWriteDelegate<DotTraceUnityProfileRequest> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Version);
      WriteIntNullable(ctx, writer, value.Pid);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.HeuristicPath);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Arguments);
    };
    /// <summary>
    /// Boxing an int? with no value gives null, so two requests without a pid compare equal. A
    /// request with pid 0 does not match one without a pid.
    /// </summary>
    public bool Equals(DotTraceUnityProfileRequest other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Version, other.Version) && Equals(Pid, other.Pid) && Equals(HeuristicPath, other.HeuristicPath) && Equals(Arguments, other.Arguments));
    public override bool Equals(object obj) => Equals(obj as DotTraceUnityProfileRequest);
    /// <summary>
    /// Nullable&lt;int&gt;.GetHashCode returns 0 when there is no value, so a missing pid folds in
    /// like pid 0. Equals still tells the two apart, which is allowed because only unequal objects
    /// share the hash.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Version != null ? Version.GetHashCode() : 0); hash = hash * 31 + Pid.GetHashCode(); hash = hash * 31 + (HeuristicPath != null ? HeuristicPath.GetHashCode() : 0); hash = hash * 31 + (Arguments != null ? Arguments.GetHashCode() : 0); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("DotTraceUnityProfileRequest (");
      using (printer.IndentCookie()) {
        printer.Print("version = "); Version.PrintEx(printer); printer.Println();
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("heuristicPath = "); HeuristicPath.PrintEx(printer); printer.Println();
        printer.Print("arguments = "); Arguments.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>The operating system and the runtime of the selected run configuration.</summary>
  public sealed class OsAndRuntime : IPrintable, IEquatable<OsAndRuntime> {
    public Os Os {get; private set;}
    public Runtime Runtime {get; private set;}

    /// <summary>
    /// Neither value is checked. Both are enums defined outside this document and stored as given.
    /// </summary>
    public OsAndRuntime(Os os, Runtime runtime) {
      Os = os;
      Runtime = runtime;
    }
    /// <summary>
    /// Os and Runtime travel as their int values by cast, and the cast on read does not check that
    /// the int names a member. Both ends must agree on the member order of those enums.
    /// </summary>
    public static CtxReadDelegate<Os> ReadOs = new CtxReadDelegate<Os>((ctx, reader) => (Os) reader.ReadInt());
    public static CtxWriteDelegate<Os> WriteOs = new CtxWriteDelegate<Os>((ctx, writer, value) => writer.Write((int) value));
    public static CtxReadDelegate<Runtime> ReadRuntime = new CtxReadDelegate<Runtime>((ctx, reader) => (Runtime) reader.ReadInt());
    public static CtxWriteDelegate<Runtime> WriteRuntime = new CtxWriteDelegate<Runtime>((ctx, writer, value) => writer.Write((int) value));
    /// <summary>
    /// Reads the operating system first and the runtime second, matching Write.
    /// </summary>
    public static CtxReadDelegate<OsAndRuntime> Read = (ctx, reader) => {
      var os = ReadOs(ctx, reader);
      var runtime = ReadRuntime(ctx, reader);
      return new OsAndRuntime(os, runtime);
    };
    public static CtxWriteDelegate<OsAndRuntime> Write = (ctx, writer, value) => {
      WriteOs(ctx, writer, value.Os);
      WriteRuntime(ctx, writer, value.Runtime);
    };
    public bool Equals(OsAndRuntime other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Os, other.Os) && Equals(Runtime, other.Runtime));
    public override bool Equals(object obj) => Equals(obj as OsAndRuntime);
    /// <summary>
    /// Each enum folds in through its own GetHashCode, which for an enum is the hash of its
    /// underlying int. So Os value 1 and Runtime value 2 fold to (0 * 31 + 1) * 31 + 2, which is
    /// 33.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + Os.GetHashCode(); hash = hash * 31 + Runtime.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("OsAndRuntime (");
      using (printer.IndentCookie()) {
        printer.Print("os = "); Os.PrintEx(printer); printer.Println();
        printer.Print("runtime = "); Runtime.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A profiling configuration in the frontend's list.</summary>
  public sealed class ConfigurationView : IPrintable, IEquatable<ConfigurationView> {
    [NotNull] public ConfigurationId Id {get; private set;}
    [NotNull] public string Name {get; private set;}
    [CanBeNull] public IconModel Icon {get; private set;}
    public bool IsAvailable {get; private set;}

    /// <summary>
    /// Id and Name are required; Icon may be null and travels through the nullable wrappers below.
    /// IsAvailable is stored as given.
    /// </summary>
    public ConfigurationView(ConfigurationId id, string name, IconModel icon, bool isAvailable) {
      if (id == null) throw new ArgumentNullException("id");
      if (name == null) throw new ArgumentNullException("name");
      Id = id;
      Name = name;
      Icon = icon;
      IsAvailable = isAvailable;
    }
    /// <summary>
    /// These nullable icon wrappers are declared again in each class here that carries an optional
    /// icon: this one, TemplateView, DotTraceSnapshotListItem and LiveConfigurationView. Each pair
    /// is built from IconModel's own delegates.
    /// </summary>
    public static CtxReadDelegate<IconModel> ReadIconModelNullable = JetBrains.Rider.Model.IconModel.Read.NullableClass();
    public static CtxWriteDelegate<IconModel> WriteIconModelNullable = JetBrains.Rider.Model.IconModel.Write.NullableClass();
    /// <summary>
    /// Reads the id with ConfigurationId's own reader, then the name, the optional icon and the
    /// availability flag, in Write's order.
    /// </summary>
    public static CtxReadDelegate<ConfigurationView> Read = (ctx, reader) => {
      var id = JetBrains.Rider.Model.ConfigurationId.Read(ctx, reader);
      var name = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var icon = ReadIconModelNullable(ctx, reader);
      var isAvailable = JetBrains.Rd.Impl.Serializers.ReadBool(ctx, reader);
      return new ConfigurationView(id, name, icon, isAvailable);
    };
    public static CtxWriteDelegate<ConfigurationView> Write = (ctx, writer, value) => {
      JetBrains.Rider.Model.ConfigurationId.Write(ctx, writer, value.Id);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Name);
      WriteIconModelNullable(ctx, writer, value.Icon);
      JetBrains.Rd.Impl.Serializers.WriteBool(ctx, writer, value.IsAvailable);
    };
    /// <summary>
    /// Icon compares through IconModel's Equals, and two null icons count as equal. Two views of
    /// the same configuration are therefore unequal if only their icon or availability differs.
    /// </summary>
    public bool Equals(ConfigurationView other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Id, other.Id) && Equals(Name, other.Name) && Equals(Icon, other.Icon) && Equals(IsAvailable, other.IsAvailable));
    public override bool Equals(object obj) => Equals(obj as ConfigurationView);
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Id != null ? Id.GetHashCode() : 0); hash = hash * 31 + (Name != null ? Name.GetHashCode() : 0); hash = hash * 31 + (Icon != null ? Icon.GetHashCode() : 0); hash = hash * 31 + IsAvailable.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("ConfigurationView (");
      using (printer.IndentCookie()) {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("icon = "); Icon.PrintEx(printer); printer.Println();
        printer.Print("isAvailable = "); IsAvailable.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A template new profiling configurations are made from.</summary>
  public sealed class TemplateView : IPrintable, IEquatable<TemplateView> {
    [NotNull] public TemplateId Id {get; private set;}
    [NotNull] public string Name {get; private set;}
    [CanBeNull] public IconModel Icon {get; private set;}

    /// <summary>
    /// Works like ConfigurationView without the availability flag: the id and name are required and
    /// the icon is optional.
    /// </summary>
    public TemplateView(TemplateId id, string name, IconModel icon) {
      if (id == null) throw new ArgumentNullException("id");
      if (name == null) throw new ArgumentNullException("name");
      Id = id;
      Name = name;
      Icon = icon;
    }
    public static CtxReadDelegate<IconModel> ReadIconModelNullable = JetBrains.Rider.Model.IconModel.Read.NullableClass();
    public static CtxWriteDelegate<IconModel> WriteIconModelNullable = JetBrains.Rider.Model.IconModel.Write.NullableClass();
    /// <summary>
    /// Reads three fields in order: the template id through TemplateId's reader, the name, then the
    /// optional icon.
    /// </summary>
    public static CtxReadDelegate<TemplateView> Read = (ctx, reader) => {
      var id = JetBrains.Rider.Model.TemplateId.Read(ctx, reader);
      var name = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var icon = ReadIconModelNullable(ctx, reader);
      return new TemplateView(id, name, icon);
    };
    public static CtxWriteDelegate<TemplateView> Write = (ctx, writer, value) => {
      JetBrains.Rider.Model.TemplateId.Write(ctx, writer, value.Id);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Name);
      WriteIconModelNullable(ctx, writer, value.Icon);
    };
    public bool Equals(TemplateView other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Id, other.Id) && Equals(Name, other.Name) && Equals(Icon, other.Icon));
    public override bool Equals(object obj) => Equals(obj as TemplateView);
    /// <summary>
    /// Folds id, name and icon as hash * 31 + fieldHash, with a null icon counting as 0.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Id != null ? Id.GetHashCode() : 0); hash = hash * 31 + (Name != null ? Name.GetHashCode() : 0); hash = hash * 31 + (Icon != null ? Icon.GetHashCode() : 0); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("TemplateView (");
      using (printer.IndentCookie()) {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("icon = "); Icon.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A configuration moved up or down the dialog's list.</summary>
  public sealed class MoveConfiguration : IPrintable, IEquatable<MoveConfiguration> {
    [NotNull] public ConfigurationId Id {get; private set;}
    public int Offset {get; private set;}

    /// <summary>
    /// Only the id is checked. Offset may be any int, including zero or a negative number, and
    /// nothing here limits it to the size of the list.
    /// </summary>
    public MoveConfiguration(ConfigurationId id, int offset) {
      if (id == null) throw new ArgumentNullException("id");
      Id = id;
      Offset = offset;
    }
    /// <summary>
    /// Reads the id, then the offset as a plain int, matching Write.
    /// </summary>
    public static CtxReadDelegate<MoveConfiguration> Read = (ctx, reader) => {
      var id = JetBrains.Rider.Model.ConfigurationId.Read(ctx, reader);
      var offset = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      return new MoveConfiguration(id, offset);
    };
    public static CtxWriteDelegate<MoveConfiguration> Write = (ctx, writer, value) => {
      JetBrains.Rider.Model.ConfigurationId.Write(ctx, writer, value.Id);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Offset);
    };
    public bool Equals(MoveConfiguration other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Id, other.Id) && Equals(Offset, other.Offset));
    public override bool Equals(object obj) => Equals(obj as MoveConfiguration);
    /// <summary>
    /// Two moves of the same configuration by the same offset are equal and hash alike, because
    /// both fields are folded in.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Id != null ? Id.GetHashCode() : 0); hash = hash * 31 + Offset.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("MoveConfiguration (");
      using (printer.IndentCookie()) {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("offset = "); Offset.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A message of the session.</summary>
  public sealed class RdDotTraceMessage : IPrintable, IEquatable<RdDotTraceMessage> {
    public int Pid {get; private set;}
    [NotNull] public string Message {get; private set;}
    public bool IsError {get; private set;}

    /// <summary>
    /// The message text must be non-null. Pid is a plain int, and IsError marks an error apart from
    /// other messages.
    /// </summary>
    public RdDotTraceMessage(int pid, string message, bool isError) {
      if (message == null) throw new ArgumentNullException("message");
      Pid = pid;
      Message = message;
      IsError = isError;
    }
    /// <summary>
    /// Reads pid, message, then the error flag, the order Write uses.
    /// </summary>
    public static CtxReadDelegate<RdDotTraceMessage> Read = (ctx, reader) => {
      var pid = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var message = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var isError = JetBrains.Rd.Impl.Serializers.ReadBool(ctx, reader);
      return new RdDotTraceMessage(pid, message, isError);
    };
    public static CtxWriteDelegate<RdDotTraceMessage> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Pid);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Message);
      JetBrains.Rd.Impl.Serializers.WriteBool(ctx, writer, value.IsError);
    };
    /// <summary>
    /// Compares all three fields by value. The same text reported for two different pids gives two
    /// unequal messages.
    /// </summary>
    public bool Equals(RdDotTraceMessage other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Pid, other.Pid) && Equals(Message, other.Message) && Equals(IsError, other.IsError));
    public override bool Equals(object obj) => Equals(obj as RdDotTraceMessage);
    /// <summary>
    /// The fold is ((0 * 31 + pid) * 31 + messageHash) * 31 + flagHash, where a bool hashes to 1
    /// for true and 0 for false.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + Pid.GetHashCode(); hash = hash * 31 + (Message != null ? Message.GetHashCode() : 0); hash = hash * 31 + IsError.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("RdDotTraceMessage (");
      using (printer.IndentCookie()) {
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("message = "); Message.PrintEx(printer); printer.Println();
        printer.Print("isError = "); IsError.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A command for the core of one process.</summary>
  public sealed class RdCoreCommand : IPrintable, IEquatable<RdCoreCommand> {
    public ProfilerCoreCommand Command {get; private set;}
    public int Pid {get; private set;}

    /// <summary>
    /// Pairs a ProfilerCoreCommand with the pid of the process it is meant for. Neither value is
    /// validated here.
    /// </summary>
    public RdCoreCommand(ProfilerCoreCommand command, int pid) {
      Command = command;
      Pid = pid;
    }
    /// <summary>
    /// The command goes out as its int position, so Detach is written as 7, and it comes back by
    /// casting that int.
    /// </summary>
    public static CtxReadDelegate<ProfilerCoreCommand> ReadProfilerCoreCommand = new CtxReadDelegate<ProfilerCoreCommand>((ctx, reader) => (ProfilerCoreCommand) reader.ReadInt());
    public static CtxWriteDelegate<ProfilerCoreCommand> WriteProfilerCoreCommand = new CtxWriteDelegate<ProfilerCoreCommand>((ctx, writer, value) => writer.Write((int) value));
    /// <summary>
    /// The command is read before the pid, matching Write.
    /// </summary>
    public static CtxReadDelegate<RdCoreCommand> Read = (ctx, reader) => {
      var command = ReadProfilerCoreCommand(ctx, reader);
      var pid = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      return new RdCoreCommand(command, pid);
    };
    public static CtxWriteDelegate<RdCoreCommand> Write = (ctx, writer, value) => {
      WriteProfilerCoreCommand(ctx, writer, value.Command);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Pid);
    };
    public bool Equals(RdCoreCommand other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Command, other.Command) && Equals(Pid, other.Pid));
    public override bool Equals(object obj) => Equals(obj as RdCoreCommand);
    /// <summary>
    /// The fold is (0 * 31 + commandInt) * 31 + pid, because both an enum and an int hash to their
    /// integer value. Kill (9) for pid 100 gives 9 * 31 + 100, which is 379.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + Command.GetHashCode(); hash = hash * 31 + Pid.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("RdCoreCommand (");
      using (printer.IndentCookie()) {
        printer.Print("command = "); Command.PrintEx(printer); printer.Println();
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A snapshot in the snapshot list.</summary>
  public sealed class DotTraceSnapshotListItem : IPrintable, IEquatable<DotTraceSnapshotListItem> {
    [NotNull] public string Id {get; private set;}
    public DateTime Date {get; private set;}
    [NotNull] public string DateText {get; private set;}
    [NotNull] public string Path {get; private set;}
    [CanBeNull] public IconModel Icon {get; private set;}
    [NotNull] public string Application {get; private set;}
    [NotNull] public string SnapshotType {get; private set;}
    public long Size {get; private set;}
    [NotNull] public string SizeText {get; private set;}
    public bool IsTemporary {get; private set;}
    public bool FileDoesNotExist {get; private set;}

    /// <summary>
    /// Six strings are required and Icon alone may be null. Date and Size are stored beside their
    /// display texts DateText and SizeText, with no check that each pair agrees.
    /// </summary>
    public DotTraceSnapshotListItem(string id, DateTime date, string dateText, string path, IconModel icon, string application, string snapshotType, long size, string sizeText, bool isTemporary, bool fileDoesNotExist) {
      if (id == null) throw new ArgumentNullException("id");
      if (dateText == null) throw new ArgumentNullException("dateText");
      if (path == null) throw new ArgumentNullException("path");
      if (application == null) throw new ArgumentNullException("application");
      if (snapshotType == null) throw new ArgumentNullException("snapshotType");
      if (sizeText == null) throw new ArgumentNullException("sizeText");
      Id = id;
      Date = date;
      DateText = dateText;
      Path = path;
      Icon = icon;
      Application = application;
      SnapshotType = snapshotType;
      Size = size;
      SizeText = sizeText;
      IsTemporary = isTemporary;
      FileDoesNotExist = fileDoesNotExist;
    }
    /// <summary>
    /// Writes the date as UTC ticks in one long after ToUniversalTime, and reads it back with Kind
    /// set to Utc. A Local value is shifted to UTC first, an Unspecified one is treated as local by
    /// ToUniversalTime, and a Utc one is kept as it is. The value read back is always the same
    /// instant, expressed in UTC.
    /// </summary>
    public static CtxReadDelegate<DateTime> ReadDateTime = (ctx, reader) => new DateTime(reader.ReadLong(), DateTimeKind.Utc);
    public static CtxWriteDelegate<DateTime> WriteDateTime = (ctx, writer, value) => writer.Write(value.ToUniversalTime().Ticks);
    public static CtxReadDelegate<IconModel> ReadIconModelNullable = JetBrains.Rider.Model.IconModel.Read.NullableClass();
    public static CtxWriteDelegate<IconModel> WriteIconModelNullable = JetBrains.Rider.Model.IconModel.Write.NullableClass();
    /// <summary>
    /// Reads eleven fields in Write's order: id, date, date text, path, icon, application, snapshot
    /// type, size, size text, the temporary flag and the missing-file flag.
    /// </summary>
    public static CtxReadDelegate<DotTraceSnapshotListItem> Read = (ctx, reader) => {
      var id = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var date = ReadDateTime(ctx, reader);
      var dateText = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var path = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var icon = ReadIconModelNullable(ctx, reader);
      var application = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var snapshotType = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var size = JetBrains.Rd.Impl.Serializers.ReadLong(ctx, reader);
      var sizeText = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var isTemporary = JetBrains.Rd.Impl.Serializers.ReadBool(ctx, reader);
      var fileDoesNotExist = JetBrains.Rd.Impl.Serializers.ReadBool(ctx, reader);
      return new DotTraceSnapshotListItem(id, date, dateText, path, icon, application, snapshotType, size, sizeText, isTemporary, fileDoesNotExist);
    };
    public static CtxWriteDelegate<DotTraceSnapshotListItem> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Id);
      WriteDateTime(ctx, writer, value.Date);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.DateText);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Path);
      WriteIconModelNullable(ctx, writer, value.Icon);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Application);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.SnapshotType);
      JetBrains.Rd.Impl.Serializers.WriteLong(ctx, writer, value.Size);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.SizeText);
      JetBrains.Rd.Impl.Serializers.WriteBool(ctx, writer, value.IsTemporary);
      JetBrains.Rd.Impl.Serializers.WriteBool(ctx, writer, value.FileDoesNotExist);
    };
    /// <summary>
    /// Date compares with DateTime.Equals, which looks at ticks and not at Kind. An item holding a
    /// local time is therefore not equal to its UTC copy read back from the wire, unless the local
    /// offset is zero.
    /// </summary>
    public bool Equals(DotTraceSnapshotListItem other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Id, other.Id) && Equals(Date, other.Date) && Equals(DateText, other.DateText) && Equals(Path, other.Path) && Equals(Icon, other.Icon) && Equals(Application, other.Application) && Equals(SnapshotType, other.SnapshotType) && Equals(Size, other.Size) && Equals(SizeText, other.SizeText) && Equals(IsTemporary, other.IsTemporary) && Equals(FileDoesNotExist, other.FileDoesNotExist));
    public override bool Equals(object obj) => Equals(obj as DotTraceSnapshotListItem);
    /// <summary>
    /// All eleven fields are folded in order, with a null icon counting as 0. Size is a long, and
    /// its own GetHashCode folds it down to an int.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Id != null ? Id.GetHashCode() : 0); hash = hash * 31 + Date.GetHashCode(); hash = hash * 31 + (DateText != null ? DateText.GetHashCode() : 0); hash = hash * 31 + (Path != null ? Path.GetHashCode() : 0); hash = hash * 31 + (Icon != null ? Icon.GetHashCode() : 0); hash = hash * 31 + (Application != null ? Application.GetHashCode() : 0); hash = hash * 31 + (SnapshotType != null ? SnapshotType.GetHashCode() : 0); hash = hash * 31 + Size.GetHashCode(); hash = hash * 31 + (SizeText != null ? SizeText.GetHashCode() : 0); hash = hash * 31 + IsTemporary.GetHashCode(); hash = hash * 31 + FileDoesNotExist.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("DotTraceSnapshotListItem (");
      using (printer.IndentCookie()) {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("date = "); Date.PrintEx(printer); printer.Println();
        printer.Print("dateText = "); DateText.PrintEx(printer); printer.Println();
        printer.Print("path = "); Path.PrintEx(printer); printer.Println();
        printer.Print("icon = "); Icon.PrintEx(printer); printer.Println();
        printer.Print("application = "); Application.PrintEx(printer); printer.Println();
        printer.Print("snapshotType = "); SnapshotType.PrintEx(printer); printer.Println();
        printer.Print("size = "); Size.PrintEx(printer); printer.Println();
        printer.Print("sizeText = "); SizeText.PrintEx(printer); printer.Println();
        printer.Print("isTemporary = "); IsTemporary.PrintEx(printer); printer.Println();
        printer.Print("fileDoesNotExist = "); FileDoesNotExist.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A node of a flame graph, in post order: its parent's index and the index of the first node of its subtree.</summary>
  public sealed class FlameGraphNode : IPrintable, IEquatable<FlameGraphNode> {
    /// <summary>
    /// Index is the node's own position. BeFlameGraph.Print adds it to its parent's child list,
    /// then uses it to look up Metadata and that node's own children.
    /// </summary>
    public int Index {get; private set;}
    /// <summary>
    /// ParentOffset is the index of the parent in the same Nodes list. BeFlameGraph.Print skips any
    /// value outside 0..Count-1, and it starts printing from the last node as the root. For
    /// example, nodes 0 and 1 with ParentOffset 2, and node 2 with ParentOffset -1, print as node 2
    /// with nodes 0 and 1 under it in list order.
    /// </summary>
    public int ParentOffset {get; private set;}
    public int LeftOffset {get; private set;}
    /// <summary>
    /// This Payload is a number. The payload text a node shows when printed comes from the matching
    /// FlameGraphNodeMetadata.Payload string instead.
    /// </summary>
    public long Payload {get; private set;}

    /// <summary>
    /// No field is checked here, so the shape of the tree depends entirely on the indices the
    /// sender supplies.
    /// </summary>
    public FlameGraphNode(int index, int parentOffset, int leftOffset, long payload) {
      Index = index;
      ParentOffset = parentOffset;
      LeftOffset = leftOffset;
      Payload = payload;
    }
    /// <summary>
    /// Reads index, parent offset, left offset, then payload as a long, the order Write uses.
    /// </summary>
    public static CtxReadDelegate<FlameGraphNode> Read = (ctx, reader) => {
      var index = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var parentOffset = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var leftOffset = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var payload = JetBrains.Rd.Impl.Serializers.ReadLong(ctx, reader);
      return new FlameGraphNode(index, parentOffset, leftOffset, payload);
    };
    public static CtxWriteDelegate<FlameGraphNode> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Index);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.ParentOffset);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.LeftOffset);
      JetBrains.Rd.Impl.Serializers.WriteLong(ctx, writer, value.Payload);
    };
    public bool Equals(FlameGraphNode other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Index, other.Index) && Equals(ParentOffset, other.ParentOffset) && Equals(LeftOffset, other.LeftOffset) && Equals(Payload, other.Payload));
    public override bool Equals(object obj) => Equals(obj as FlameGraphNode);
    /// <summary>
    /// Folds the three ints and the long payload in field order. Two nodes at the same place with
    /// different payloads therefore usually hash differently.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + Index.GetHashCode(); hash = hash * 31 + ParentOffset.GetHashCode(); hash = hash * 31 + LeftOffset.GetHashCode(); hash = hash * 31 + Payload.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("FlameGraphNode (");
      using (printer.IndentCookie()) {
        printer.Print("index = "); Index.PrintEx(printer); printer.Println();
        printer.Print("parentOffset = "); ParentOffset.PrintEx(printer); printer.Println();
        printer.Print("leftOffset = "); LeftOffset.PrintEx(printer); printer.Println();
        printer.Print("payload = "); Payload.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>What a flame graph node shows.</summary>
  public sealed class FlameGraphNodeMetadata : IPrintable, IEquatable<FlameGraphNodeMetadata> {
    [NotNull] public string Name {get; private set;}
    [NotNull] public string Payload {get; private set;}
    [CanBeNull] public string Counts {get; private set;}
    public Flags Flags {get; private set;}

    /// <summary>
    /// Name and Payload text are required and Counts may be null. Flags is the two-member enum
    /// above, sent as 0 or 1.
    /// </summary>
    public FlameGraphNodeMetadata(string name, string payload, string counts, Flags flags) {
      if (name == null) throw new ArgumentNullException("name");
      if (payload == null) throw new ArgumentNullException("payload");
      Name = name;
      Payload = payload;
      Counts = counts;
      Flags = flags;
    }
    /// <summary>
    /// These cast-based Flags serializers work like the other enum pairs here: the int goes out and
    /// is cast back with no membership check.
    /// </summary>
    public static CtxReadDelegate<Flags> ReadFlags = new CtxReadDelegate<Flags>((ctx, reader) => (Flags) reader.ReadInt());
    public static CtxWriteDelegate<Flags> WriteFlags = new CtxWriteDelegate<Flags>((ctx, writer, value) => writer.Write((int) value));
    /// <summary>
    /// Reads name, payload text, counts, then flags, matching Write.
    /// </summary>
    public static CtxReadDelegate<FlameGraphNodeMetadata> Read = (ctx, reader) => {
      var name = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var payload = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      // Counts may be null, yet it is read and written with the same string serializers as the two
      // required strings.
      var counts = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var flags = ReadFlags(ctx, reader);
      return new FlameGraphNodeMetadata(name, payload, counts, flags);
    };
    public static CtxWriteDelegate<FlameGraphNodeMetadata> Write = (ctx, writer, value) => {
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Name);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Payload);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Counts);
      WriteFlags(ctx, writer, value.Flags);
    };
    public bool Equals(FlameGraphNodeMetadata other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Equals(Name, other.Name) && Equals(Payload, other.Payload) && Equals(Counts, other.Counts) && Equals(Flags, other.Flags));
    public override bool Equals(object obj) => Equals(obj as FlameGraphNodeMetadata);
    /// <summary>
    /// Folds name, payload text, counts and flags, with a null Counts counting as 0.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0; hash = hash * 31 + (Name != null ? Name.GetHashCode() : 0); hash = hash * 31 + (Payload != null ? Payload.GetHashCode() : 0); hash = hash * 31 + (Counts != null ? Counts.GetHashCode() : 0); hash = hash * 31 + Flags.GetHashCode(); return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("FlameGraphNodeMetadata (");
      using (printer.IndentCookie()) {
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("payload = "); Payload.PrintEx(printer); printer.Println();
        printer.Print("counts = "); Counts.PrintEx(printer); printer.Println();
        printer.Print("flags = "); Flags.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A flame graph: its nodes in post order, the root last, and what each shows.</summary>
  public sealed class FlameGraphTree : IPrintable, IEquatable<FlameGraphTree> {
    [NotNull] public List<FlameGraphNode> Nodes {get; private set;}
    [NotNull] public List<FlameGraphNodeMetadata> Metadata {get; private set;}

    /// <summary>
    /// Nodes and Metadata are separate lists, and BeFlameGraph.Print indexes both with the same
    /// node index, so Metadata needs an entry for every Index used in Nodes. The constructor only
    /// checks that neither list is null.
    /// </summary>
    public FlameGraphTree(List<FlameGraphNode> nodes, List<FlameGraphNodeMetadata> metadata) {
      if (nodes == null) throw new ArgumentNullException("nodes");
      if (metadata == null) throw new ArgumentNullException("metadata");
      Nodes = nodes;
      Metadata = metadata;
    }
    /// <summary>
    /// List serializers built once from the element delegates of FlameGraphNode and
    /// FlameGraphNodeMetadata. Those types' static initializers run when their Read and Write are
    /// read here.
    /// </summary>
    public static CtxReadDelegate<List<FlameGraphNode>> ReadFlameGraphNodeList = SerializersEx.List<FlameGraphNode>(JetBrains.Rider.Model.FlameGraphNode.Read);
    public static CtxWriteDelegate<List<FlameGraphNode>> WriteFlameGraphNodeList = SerializersEx.List<FlameGraphNode>(JetBrains.Rider.Model.FlameGraphNode.Write);
    public static CtxReadDelegate<List<FlameGraphNodeMetadata>> ReadFlameGraphNodeMetadataList = SerializersEx.List<FlameGraphNodeMetadata>(JetBrains.Rider.Model.FlameGraphNodeMetadata.Read);
    public static CtxWriteDelegate<List<FlameGraphNodeMetadata>> WriteFlameGraphNodeMetadataList = SerializersEx.List<FlameGraphNodeMetadata>(JetBrains.Rider.Model.FlameGraphNodeMetadata.Write);
    /// <summary>
    /// Reads the whole node list before the metadata list, the order Write uses.
    /// </summary>
    public static CtxReadDelegate<FlameGraphTree> Read = (ctx, reader) => {
      var nodes = ReadFlameGraphNodeList(ctx, reader);
      var metadata = ReadFlameGraphNodeMetadataList(ctx, reader);
      return new FlameGraphTree(nodes, metadata);
    };
    public static CtxWriteDelegate<FlameGraphTree> Write = (ctx, writer, value) => {
      WriteFlameGraphNodeList(ctx, writer, value.Nodes);
      WriteFlameGraphNodeMetadataList(ctx, writer, value.Metadata);
    };
    /// <summary>
    /// Both lists compare element by element in order with SequenceEqual. The same nodes in another
    /// order therefore make a different tree.
    /// </summary>
    public bool Equals(FlameGraphTree other) => !ReferenceEquals(other, null) && (ReferenceEquals(this, other) || Nodes.SequenceEqual(other.Nodes) && Metadata.SequenceEqual(other.Metadata));
    public override bool Equals(object obj) => Equals(obj as FlameGraphTree);
    /// <summary>
    /// Every tree hashes to 0, which stays consistent with Equals whatever the two lists hold.
    /// </summary>
    public override int GetHashCode() { unchecked { var hash = 0;  return hash; } }
    public void Print(PrettyPrinter printer) {
      printer.Println("FlameGraphTree (");
      using (printer.IndentCookie()) {
        // Prints both lists in full through PrintEx, one element after another.
        printer.Print("nodes = "); Nodes.PrintEx(printer); printer.Println();
        printer.Print("metadata = "); Metadata.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString() { var printer = new SingleLinePrettyPrinter(); Print(printer); return printer.ToString(); }
  }

  /// <summary>A process profiled in the session.</summary>
  public sealed class RdControllerProcess : RdBindableBase {
    /// <summary>
    /// Pid, Name and CommandLine are fixed when the process is created; only Status is a live
    /// property.
    /// </summary>
    public int Pid {get; private set;}
    [NotNull] public string Name {get; private set;}
    [NotNull] public string CommandLine {get; private set;}
    [NotNull] private readonly RdProperty<RdControllerProcessStatus> _Status;
    [NotNull] public IViewableProperty<RdControllerProcessStatus> Status { get { return _Status; }}

    #region Constructors

    /// <summary>
    /// The private constructor takes a status property that is already built, because Read gets it
    /// from the stream; the public constructor below makes a fresh one. Either way the property is
    /// marked OptimizeNested and registered as a child.
    /// </summary>
    private RdControllerProcess(int pid, string name, string commandLine, [NotNull] RdProperty<RdControllerProcessStatus> status) {
      if (name == null) throw new ArgumentNullException("name");
      if (commandLine == null) throw new ArgumentNullException("commandLine");
      if (status == null) throw new ArgumentNullException("status");
      Pid = pid;
      Name = name;
      CommandLine = commandLine;
      _Status = status;
      _Status.OptimizeNested = true;

      // Adding the property to BindableChildren under the name status makes it a child of this
      // object, bound along with this object rather than on its own.
      BindableChildren.Add(new KeyValuePair<string, object>("status", _Status));
    }
    /// <summary>
    /// No initial status is passed to this property, unlike the bool properties of
    /// DotTraceActiveSession, which start at false.
    /// </summary>
    public RdControllerProcess(int pid, string name, string commandLine) : this(
      pid,
      name,
      commandLine,
      new RdProperty<RdControllerProcessStatus>(ReadRdControllerProcessStatus, WriteRdControllerProcessStatus)
    ) {}
    #endregion
    /// <summary>
    /// Cast-based serializers for the status, used both by the property and by Read. A status
    /// travels as its int, so Saving is 2.
    /// </summary>
    public static CtxReadDelegate<RdControllerProcessStatus> ReadRdControllerProcessStatus = new CtxReadDelegate<RdControllerProcessStatus>((ctx, reader) => (RdControllerProcessStatus) reader.ReadInt());
    public static CtxWriteDelegate<RdControllerProcessStatus> WriteRdControllerProcessStatus = new CtxWriteDelegate<RdControllerProcessStatus>((ctx, writer, value) => writer.Write((int) value));
    /// <summary>
    /// Reads the RdId first and attaches it with WithId, so the object keeps the identity the
    /// writer gave it. Then come pid, name, command line and the status property, the order Write
    /// uses.
    /// </summary>
    public static CtxReadDelegate<RdControllerProcess> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var pid = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var name = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var commandLine = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var status = RdProperty<RdControllerProcessStatus>.Read(ctx, reader, ReadRdControllerProcessStatus, WriteRdControllerProcessStatus);
      var _result = new RdControllerProcess(pid, name, commandLine, status).WithId(_id);
      return _result;
    };
    /// <summary>
    /// Writes the RdId before any data so that Read can restore the identity first. The status goes
    /// out as a whole RdProperty through RdProperty's own Write, not as a bare enum.
    /// </summary>
    public static CtxWriteDelegate<RdControllerProcess> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Pid);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Name);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.CommandLine);
      RdProperty<RdControllerProcessStatus>.Write(ctx, writer, value._Status);
    };
    #region Printable

    public override void Print(PrettyPrinter printer) {
      printer.Println("RdControllerProcess (");
      using (printer.IndentCookie()) {
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("commandLine = "); CommandLine.PrintEx(printer); printer.Println();
        // Prints the status property object itself through PrintEx, not a value taken out of it.
        printer.Print("status = "); _Status.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    /// <summary>
    /// Returns the single-line rendering of Print, with the same fields and nesting.
    /// </summary>
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }

  /// <summary>A snapshot of a process of the session.</summary>
  public sealed class RdControllerSnapshot : RdBindableBase {
    /// <summary>
    /// Pid, Timestamp and Name are fixed at construction. Status, Duration, Size, Path and
    /// ArtefactId are properties whose values can change after the snapshot is created.
    /// </summary>
    public int Pid {get; private set;}
    public DateTime Timestamp {get; private set;}
    [NotNull] public string Name {get; private set;}
    [NotNull] private readonly RdProperty<RdControllerSnapshotStatus> _Status;
    [NotNull] private readonly RdProperty<long> _Duration;
    [NotNull] private readonly RdProperty<string> _Size;
    [NotNull] private readonly RdProperty<string> _Path;
    [NotNull] private readonly RdProperty<string> _ArtefactId;
    [NotNull] public IViewableProperty<RdControllerSnapshotStatus> Status { get { return _Status; }}
    [NotNull] public IViewableProperty<long> Duration { get { return _Duration; }}
    [NotNull] public IViewableProperty<string> Size { get { return _Size; }}
    [NotNull] public IViewableProperty<string> Path { get { return _Path; }}
    [NotNull] public IViewableProperty<string> ArtefactId { get { return _ArtefactId; }}

    #region Constructors

    /// <summary>
    /// Each of the five properties arrives already built, is checked for null, marked
    /// OptimizeNested and registered under its own name. They are registered in the same order
    /// Write serializes them.
    /// </summary>
    private RdControllerSnapshot(int pid, DateTime timestamp, string name, [NotNull] RdProperty<RdControllerSnapshotStatus> status, [NotNull] RdProperty<long> duration, [NotNull] RdProperty<string> size, [NotNull] RdProperty<string> path, [NotNull] RdProperty<string> artefactId) {
      if (name == null) throw new ArgumentNullException("name");
      if (status == null) throw new ArgumentNullException("status");
      if (duration == null) throw new ArgumentNullException("duration");
      if (size == null) throw new ArgumentNullException("size");
      if (path == null) throw new ArgumentNullException("path");
      if (artefactId == null) throw new ArgumentNullException("artefactId");
      Pid = pid;
      Timestamp = timestamp;
      Name = name;
      _Status = status;
      _Duration = duration;
      _Size = size;
      _Path = path;
      _ArtefactId = artefactId;
      _Status.OptimizeNested = true;
      _Duration.OptimizeNested = true;
      _Size.OptimizeNested = true;
      _Path.OptimizeNested = true;
      _ArtefactId.OptimizeNested = true;

      BindableChildren.Add(new KeyValuePair<string, object>("status", _Status));
      BindableChildren.Add(new KeyValuePair<string, object>("duration", _Duration));
      BindableChildren.Add(new KeyValuePair<string, object>("size", _Size));
      BindableChildren.Add(new KeyValuePair<string, object>("path", _Path));
      BindableChildren.Add(new KeyValuePair<string, object>("artefactId", _ArtefactId));
    }
    /// <summary>
    /// Duration gets long serializers, and Size, Path and ArtefactId get string ones, none of them
    /// with an initial value. Status uses the cast-based enum pair below.
    /// </summary>
    public RdControllerSnapshot(int pid, DateTime timestamp, string name) : this(
      pid,
      timestamp,
      name,
      new RdProperty<RdControllerSnapshotStatus>(ReadRdControllerSnapshotStatus, WriteRdControllerSnapshotStatus),
      new RdProperty<long>(JetBrains.Rd.Impl.Serializers.ReadLong, JetBrains.Rd.Impl.Serializers.WriteLong),
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString)
    ) {}
    #endregion
    /// <summary>
    /// Uses the same UTC tick encoding as DotTraceSnapshotListItem: Timestamp goes out as
    /// ToUniversalTime().Ticks and comes back with Kind set to Utc.
    /// </summary>
    public static CtxReadDelegate<DateTime> ReadDateTime = (ctx, reader) => new DateTime(reader.ReadLong(), DateTimeKind.Utc);
    public static CtxWriteDelegate<DateTime> WriteDateTime = (ctx, writer, value) => writer.Write(value.ToUniversalTime().Ticks);
    public static CtxReadDelegate<RdControllerSnapshotStatus> ReadRdControllerSnapshotStatus = new CtxReadDelegate<RdControllerSnapshotStatus>((ctx, reader) => (RdControllerSnapshotStatus) reader.ReadInt());
    public static CtxWriteDelegate<RdControllerSnapshotStatus> WriteRdControllerSnapshotStatus = new CtxWriteDelegate<RdControllerSnapshotStatus>((ctx, writer, value) => writer.Write((int) value));
    /// <summary>
    /// Reads the RdId, the three fixed fields, then the five properties in registration order,
    /// matching Write exactly.
    /// </summary>
    public static CtxReadDelegate<RdControllerSnapshot> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var pid = JetBrains.Rd.Impl.Serializers.ReadInt(ctx, reader);
      var timestamp = ReadDateTime(ctx, reader);
      var name = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var status = RdProperty<RdControllerSnapshotStatus>.Read(ctx, reader, ReadRdControllerSnapshotStatus, WriteRdControllerSnapshotStatus);
      var duration = RdProperty<long>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadLong, JetBrains.Rd.Impl.Serializers.WriteLong);
      var size = RdProperty<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var path = RdProperty<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var artefactId = RdProperty<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var _result = new RdControllerSnapshot(pid, timestamp, name, status, duration, size, path, artefactId).WithId(_id);
      return _result;
    };
    /// <summary>
    /// The identity goes first, then the fixed fields, then each property through RdProperty's own
    /// Write, in the order Read expects.
    /// </summary>
    public static CtxWriteDelegate<RdControllerSnapshot> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      JetBrains.Rd.Impl.Serializers.WriteInt(ctx, writer, value.Pid);
      WriteDateTime(ctx, writer, value.Timestamp);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Name);
      RdProperty<RdControllerSnapshotStatus>.Write(ctx, writer, value._Status);
      RdProperty<long>.Write(ctx, writer, value._Duration);
      RdProperty<string>.Write(ctx, writer, value._Size);
      RdProperty<string>.Write(ctx, writer, value._Path);
      RdProperty<string>.Write(ctx, writer, value._ArtefactId);
    };
    #region Printable

    public override void Print(PrettyPrinter printer) {
      printer.Println("RdControllerSnapshot (");
      using (printer.IndentCookie()) {
        printer.Print("pid = "); Pid.PrintEx(printer); printer.Println();
        printer.Print("timestamp = "); Timestamp.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("status = "); _Status.PrintEx(printer); printer.Println();
        printer.Print("duration = "); _Duration.PrintEx(printer); printer.Println();
        printer.Print("size = "); _Size.PrintEx(printer); printer.Println();
        printer.Print("path = "); _Path.PrintEx(printer); printer.Println();
        printer.Print("artefactId = "); _ArtefactId.PrintEx(printer); printer.Println();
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

  /// <summary>The profiling session running, as the frontend's session tab shows it.</summary>
  public sealed class DotTraceActiveSession : RdBindableBase {
    /// <summary>
    /// The session's three strings are fixed. Every other member is reactive: five properties,
    /// three lists, four signals and one call.
    /// </summary>
    [NotNull] public string ApiOrTestMessage {get; private set;}
    [NotNull] public string ControllerSnapshotsId {get; private set;}
    [NotNull] public string ContextMenuActionId {get; private set;}
    [NotNull] private readonly RdProperty<string> _WaitingForText;
    [NotNull] private readonly RdProperty<bool> _IsKillPossible;
    [NotNull] private readonly RdProperty<bool> _IsDetachAvailable;
    [NotNull] private readonly RdProperty<bool> _IsDetachPossible;
    [NotNull] private readonly RdProperty<bool> _IsUnderAPI;
    /// <summary>
    /// The process and snapshot lists hold bindable objects, so each element brings its own live
    /// status and other properties into the list.
    /// </summary>
    [NotNull] private readonly RdList<RdControllerProcess> _SessionProcesses;
    [NotNull] private readonly RdList<RdControllerSnapshot> _SessionSnapshots;
    [NotNull] private readonly RdList<RdDotTraceMessage> _ErrorMessages;
    [NotNull] private readonly RdSignal<string> _OpenSnapshot;
    [NotNull] private readonly RdSignal<RdCoreCommand> _CoreCommand;
    [NotNull] private readonly RdSignal<ProfilerCoreCommand> _SessionCommand;
    [NotNull] private readonly RdSignal<bool> _SessionFinished;
    /// <summary>
    /// A request that takes no argument and returns no result, both Unit, read and written with the
    /// void serializers.
    /// </summary>
    [NotNull] private readonly RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit> _TerminateSession;
    [NotNull] public IViewableProperty<string> WaitingForText { get { return _WaitingForText; }}
    [NotNull] public IViewableProperty<bool> IsKillPossible { get { return _IsKillPossible; }}
    [NotNull] public IViewableProperty<bool> IsDetachAvailable { get { return _IsDetachAvailable; }}
    [NotNull] public IViewableProperty<bool> IsDetachPossible { get { return _IsDetachPossible; }}
    [NotNull] public IViewableProperty<bool> IsUnderAPI { get { return _IsUnderAPI; }}
    [NotNull] public IViewableList<RdControllerProcess> SessionProcesses { get { return _SessionProcesses; }}
    [NotNull] public IViewableList<RdControllerSnapshot> SessionSnapshots { get { return _SessionSnapshots; }}
    [NotNull] public IViewableList<RdDotTraceMessage> ErrorMessages { get { return _ErrorMessages; }}
    [NotNull] public ISignal<string> OpenSnapshot { get { return _OpenSnapshot; }}
    [NotNull] public ISignal<RdCoreCommand> CoreCommand { get { return _CoreCommand; }}
    [NotNull] public ISignal<ProfilerCoreCommand> SessionCommand { get { return _SessionCommand; }}
    [NotNull] public ISignal<bool> SessionFinished { get { return _SessionFinished; }}
    [NotNull] public RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit> TerminateSession { get { return _TerminateSession; }}

    #region Constructors

    /// <summary>
    /// All sixteen arguments are null-checked before the first one is assigned.
    /// </summary>
    private DotTraceActiveSession(string apiOrTestMessage, string controllerSnapshotsId, string contextMenuActionId, [NotNull] RdProperty<string> waitingForText, [NotNull] RdProperty<bool> isKillPossible, [NotNull] RdProperty<bool> isDetachAvailable, [NotNull] RdProperty<bool> isDetachPossible, [NotNull] RdProperty<bool> isUnderAPI, [NotNull] RdList<RdControllerProcess> sessionProcesses, [NotNull] RdList<RdControllerSnapshot> sessionSnapshots, [NotNull] RdList<RdDotTraceMessage> errorMessages, [NotNull] RdSignal<string> openSnapshot, [NotNull] RdSignal<RdCoreCommand> coreCommand, [NotNull] RdSignal<ProfilerCoreCommand> sessionCommand, [NotNull] RdSignal<bool> sessionFinished, [NotNull] RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit> terminateSession) {
      if (apiOrTestMessage == null) throw new ArgumentNullException("apiOrTestMessage");
      if (controllerSnapshotsId == null) throw new ArgumentNullException("controllerSnapshotsId");
      if (contextMenuActionId == null) throw new ArgumentNullException("contextMenuActionId");
      if (waitingForText == null) throw new ArgumentNullException("waitingForText");
      if (isKillPossible == null) throw new ArgumentNullException("isKillPossible");
      if (isDetachAvailable == null) throw new ArgumentNullException("isDetachAvailable");
      if (isDetachPossible == null) throw new ArgumentNullException("isDetachPossible");
      if (isUnderAPI == null) throw new ArgumentNullException("isUnderAPI");
      if (sessionProcesses == null) throw new ArgumentNullException("sessionProcesses");
      if (sessionSnapshots == null) throw new ArgumentNullException("sessionSnapshots");
      if (errorMessages == null) throw new ArgumentNullException("errorMessages");
      if (openSnapshot == null) throw new ArgumentNullException("openSnapshot");
      if (coreCommand == null) throw new ArgumentNullException("coreCommand");
      if (sessionCommand == null) throw new ArgumentNullException("sessionCommand");
      if (sessionFinished == null) throw new ArgumentNullException("sessionFinished");
      if (terminateSession == null) throw new ArgumentNullException("terminateSession");
      ApiOrTestMessage = apiOrTestMessage;
      ControllerSnapshotsId = controllerSnapshotsId;
      ContextMenuActionId = contextMenuActionId;
      _WaitingForText = waitingForText;
      _IsKillPossible = isKillPossible;
      _IsDetachAvailable = isDetachAvailable;
      _IsDetachPossible = isDetachPossible;
      _IsUnderAPI = isUnderAPI;
      _SessionProcesses = sessionProcesses;
      _SessionSnapshots = sessionSnapshots;
      _ErrorMessages = errorMessages;
      _OpenSnapshot = openSnapshot;
      _CoreCommand = coreCommand;
      _SessionCommand = sessionCommand;
      _SessionFinished = sessionFinished;
      _TerminateSession = terminateSession;
      // Only the five properties are marked OptimizeNested. The lists, signals and the call are
      // not.
      _WaitingForText.OptimizeNested = true;
      _IsKillPossible.OptimizeNested = true;
      _IsDetachAvailable.OptimizeNested = true;
      _IsDetachPossible.OptimizeNested = true;
      _IsUnderAPI.OptimizeNested = true;

      // Registers thirteen reactive members in BindableChildren under their camel-case names. They
      // are registered in the order Write serializes them, after the three plain strings.
      BindableChildren.Add(new KeyValuePair<string, object>("waitingForText", _WaitingForText));
      BindableChildren.Add(new KeyValuePair<string, object>("isKillPossible", _IsKillPossible));
      BindableChildren.Add(new KeyValuePair<string, object>("isDetachAvailable", _IsDetachAvailable));
      BindableChildren.Add(new KeyValuePair<string, object>("isDetachPossible", _IsDetachPossible));
      BindableChildren.Add(new KeyValuePair<string, object>("isUnderAPI", _IsUnderAPI));
      BindableChildren.Add(new KeyValuePair<string, object>("sessionProcesses", _SessionProcesses));
      BindableChildren.Add(new KeyValuePair<string, object>("sessionSnapshots", _SessionSnapshots));
      BindableChildren.Add(new KeyValuePair<string, object>("errorMessages", _ErrorMessages));
      BindableChildren.Add(new KeyValuePair<string, object>("openSnapshot", _OpenSnapshot));
      BindableChildren.Add(new KeyValuePair<string, object>("coreCommand", _CoreCommand));
      BindableChildren.Add(new KeyValuePair<string, object>("sessionCommand", _SessionCommand));
      BindableChildren.Add(new KeyValuePair<string, object>("sessionFinished", _SessionFinished));
      BindableChildren.Add(new KeyValuePair<string, object>("terminateSession", _TerminateSession));
    }
    /// <summary>
    /// WaitingForText starts without a value while the four flags start at false. The three lists
    /// start empty, and each signal and the call is a fresh object.
    /// </summary>
    public DotTraceActiveSession(string apiOrTestMessage, string controllerSnapshotsId, string contextMenuActionId) : this(
      apiOrTestMessage,
      controllerSnapshotsId,
      contextMenuActionId,
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdList<RdControllerProcess>(JetBrains.Rider.Model.RdControllerProcess.Read, JetBrains.Rider.Model.RdControllerProcess.Write),
      new RdList<RdControllerSnapshot>(JetBrains.Rider.Model.RdControllerSnapshot.Read, JetBrains.Rider.Model.RdControllerSnapshot.Write),
      new RdList<RdDotTraceMessage>(JetBrains.Rider.Model.RdDotTraceMessage.Read, JetBrains.Rider.Model.RdDotTraceMessage.Write),
      new RdSignal<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdSignal<RdCoreCommand>(JetBrains.Rider.Model.RdCoreCommand.Read, JetBrains.Rider.Model.RdCoreCommand.Write),
      new RdSignal<ProfilerCoreCommand>(ReadProfilerCoreCommand, WriteProfilerCoreCommand),
      new RdSignal<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool),
      new RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid)
    ) {}
    #endregion
    /// <summary>
    /// A second, identical pair of cast-based ProfilerCoreCommand serializers, used here for the
    /// SessionCommand signal. RdCoreCommand keeps its own pair, and both encode Kill as 9.
    /// </summary>
    public static CtxReadDelegate<ProfilerCoreCommand> ReadProfilerCoreCommand = new CtxReadDelegate<ProfilerCoreCommand>((ctx, reader) => (ProfilerCoreCommand) reader.ReadInt());
    public static CtxWriteDelegate<ProfilerCoreCommand> WriteProfilerCoreCommand = new CtxWriteDelegate<ProfilerCoreCommand>((ctx, writer, value) => writer.Write((int) value));
    /// <summary>
    /// Reads the RdId, the three strings, five properties, three lists, four signals and the call,
    /// in that order. The long constructor receives them exactly so.
    /// </summary>
    public static CtxReadDelegate<DotTraceActiveSession> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var apiOrTestMessage = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var controllerSnapshotsId = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var contextMenuActionId = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var waitingForText = RdProperty<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var isKillPossible = RdProperty<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var isDetachAvailable = RdProperty<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var isDetachPossible = RdProperty<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var isUnderAPI = RdProperty<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var sessionProcesses = RdList<RdControllerProcess>.Read(ctx, reader, JetBrains.Rider.Model.RdControllerProcess.Read, JetBrains.Rider.Model.RdControllerProcess.Write);
      var sessionSnapshots = RdList<RdControllerSnapshot>.Read(ctx, reader, JetBrains.Rider.Model.RdControllerSnapshot.Read, JetBrains.Rider.Model.RdControllerSnapshot.Write);
      var errorMessages = RdList<RdDotTraceMessage>.Read(ctx, reader, JetBrains.Rider.Model.RdDotTraceMessage.Read, JetBrains.Rider.Model.RdDotTraceMessage.Write);
      var openSnapshot = RdSignal<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var coreCommand = RdSignal<RdCoreCommand>.Read(ctx, reader, JetBrains.Rider.Model.RdCoreCommand.Read, JetBrains.Rider.Model.RdCoreCommand.Write);
      var sessionCommand = RdSignal<ProfilerCoreCommand>.Read(ctx, reader, ReadProfilerCoreCommand, WriteProfilerCoreCommand);
      var sessionFinished = RdSignal<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var terminateSession = RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid);
      var _result = new DotTraceActiveSession(apiOrTestMessage, controllerSnapshotsId, contextMenuActionId, waitingForText, isKillPossible, isDetachAvailable, isDetachPossible, isUnderAPI, sessionProcesses, sessionSnapshots, errorMessages, openSnapshot, coreCommand, sessionCommand, sessionFinished, terminateSession).WithId(_id);
      return _result;
    };
    /// <summary>
    /// Mirrors Read member for member, so adding a member means adding it in the same position to
    /// both, and to the private constructor as well.
    /// </summary>
    public static CtxWriteDelegate<DotTraceActiveSession> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.ApiOrTestMessage);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.ControllerSnapshotsId);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.ContextMenuActionId);
      RdProperty<string>.Write(ctx, writer, value._WaitingForText);
      RdProperty<bool>.Write(ctx, writer, value._IsKillPossible);
      RdProperty<bool>.Write(ctx, writer, value._IsDetachAvailable);
      RdProperty<bool>.Write(ctx, writer, value._IsDetachPossible);
      RdProperty<bool>.Write(ctx, writer, value._IsUnderAPI);
      RdList<RdControllerProcess>.Write(ctx, writer, value._SessionProcesses);
      RdList<RdControllerSnapshot>.Write(ctx, writer, value._SessionSnapshots);
      RdList<RdDotTraceMessage>.Write(ctx, writer, value._ErrorMessages);
      RdSignal<string>.Write(ctx, writer, value._OpenSnapshot);
      RdSignal<RdCoreCommand>.Write(ctx, writer, value._CoreCommand);
      RdSignal<ProfilerCoreCommand>.Write(ctx, writer, value._SessionCommand);
      RdSignal<bool>.Write(ctx, writer, value._SessionFinished);
      RdCall<JetBrains.Core.Unit, JetBrains.Core.Unit>.Write(ctx, writer, value._TerminateSession);
    };
    /// <summary>Tells the frontend that the session ended.</summary>
    public void SessionIsFinished(bool value) => _SessionFinished.Fire(value);
    #region Printable

    /// <summary>
    /// Prints every member, including the signals and the call, each through its own PrintEx.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("DotTraceActiveSession (");
      using (printer.IndentCookie()) {
        printer.Print("apiOrTestMessage = "); ApiOrTestMessage.PrintEx(printer); printer.Println();
        printer.Print("controllerSnapshotsId = "); ControllerSnapshotsId.PrintEx(printer); printer.Println();
        printer.Print("contextMenuActionId = "); ContextMenuActionId.PrintEx(printer); printer.Println();
        printer.Print("waitingForText = "); _WaitingForText.PrintEx(printer); printer.Println();
        printer.Print("isKillPossible = "); _IsKillPossible.PrintEx(printer); printer.Println();
        printer.Print("isDetachAvailable = "); _IsDetachAvailable.PrintEx(printer); printer.Println();
        printer.Print("isDetachPossible = "); _IsDetachPossible.PrintEx(printer); printer.Println();
        printer.Print("isUnderAPI = "); _IsUnderAPI.PrintEx(printer); printer.Println();
        printer.Print("sessionProcesses = "); _SessionProcesses.PrintEx(printer); printer.Println();
        printer.Print("sessionSnapshots = "); _SessionSnapshots.PrintEx(printer); printer.Println();
        printer.Print("errorMessages = "); _ErrorMessages.PrintEx(printer); printer.Println();
        printer.Print("openSnapshot = "); _OpenSnapshot.PrintEx(printer); printer.Println();
        printer.Print("coreCommand = "); _CoreCommand.PrintEx(printer); printer.Println();
        printer.Print("sessionCommand = "); _SessionCommand.PrintEx(printer); printer.Println();
        printer.Print("sessionFinished = "); _SessionFinished.PrintEx(printer); printer.Println();
        printer.Print("terminateSession = "); _TerminateSession.PrintEx(printer); printer.Println();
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

  /// <summary>The snapshot list: its items and the order the frontend shows them in.</summary>
  public sealed class SnapshotsView : RdBindableBase {
    /// <summary>
    /// Id and ContextMenuActionId are fixed. FilterBySolution, Items, SortKeys and ViewToModelMap
    /// are live.
    /// </summary>
    [NotNull] public string Id {get; private set;}
    [NotNull] public string ContextMenuActionId {get; private set;}
    [NotNull] private readonly RdProperty<bool> _FilterBySolution;
    [NotNull] private readonly RdList<DotTraceSnapshotListItem> _Items;
    [NotNull] private readonly RdProperty<SortKey[]> _SortKeys;
    /// <summary>
    /// SortKeys and ViewToModelMap hold arrays as whole values. A change reaches the property only
    /// when a new array is assigned, because writing into an element in place does not set the
    /// property.
    /// </summary>
    [NotNull] private readonly RdProperty<int[]> _ViewToModelMap;
    [NotNull] public IViewableProperty<bool> FilterBySolution { get { return _FilterBySolution; }}
    [NotNull] public IViewableList<DotTraceSnapshotListItem> Items { get { return _Items; }}
    [NotNull] public IViewableProperty<SortKey[]> SortKeys { get { return _SortKeys; }}
    [NotNull] public IViewableProperty<int[]> ViewToModelMap { get { return _ViewToModelMap; }}

    #region Constructors

    private SnapshotsView(string id, string contextMenuActionId, [NotNull] RdProperty<bool> filterBySolution, [NotNull] RdList<DotTraceSnapshotListItem> items, [NotNull] RdProperty<SortKey[]> sortKeys, [NotNull] RdProperty<int[]> viewToModelMap) {
      if (id == null) throw new ArgumentNullException("id");
      if (contextMenuActionId == null) throw new ArgumentNullException("contextMenuActionId");
      if (filterBySolution == null) throw new ArgumentNullException("filterBySolution");
      if (items == null) throw new ArgumentNullException("items");
      if (sortKeys == null) throw new ArgumentNullException("sortKeys");
      if (viewToModelMap == null) throw new ArgumentNullException("viewToModelMap");
      Id = id;
      ContextMenuActionId = contextMenuActionId;
      _FilterBySolution = filterBySolution;
      _Items = items;
      _SortKeys = sortKeys;
      _ViewToModelMap = viewToModelMap;
      _FilterBySolution.OptimizeNested = true;
      _SortKeys.OptimizeNested = true;
      _ViewToModelMap.OptimizeNested = true;

      BindableChildren.Add(new KeyValuePair<string, object>("filterBySolution", _FilterBySolution));
      BindableChildren.Add(new KeyValuePair<string, object>("items", _Items));
      BindableChildren.Add(new KeyValuePair<string, object>("sortKeys", _SortKeys));
      BindableChildren.Add(new KeyValuePair<string, object>("viewToModelMap", _ViewToModelMap));
    }
    /// <summary>
    /// FilterBySolution starts at false and Items starts empty, while SortKeys and ViewToModelMap
    /// get no initial array here.
    /// </summary>
    public SnapshotsView(string id, string contextMenuActionId) : this(
      id,
      contextMenuActionId,
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdList<DotTraceSnapshotListItem>(JetBrains.Rider.Model.DotTraceSnapshotListItem.Read, JetBrains.Rider.Model.DotTraceSnapshotListItem.Write),
      new RdProperty<SortKey[]>(ReadSortKeyArray, WriteSortKeyArray),
      new RdProperty<int[]>(ReadIntArray, WriteIntArray)
    ) {}
    #endregion
    /// <summary>
    /// Array serializers built once with Array() from SortKey's delegates and from the int ones.
    /// The properties, Read and Write all share these four delegates.
    /// </summary>
    public static CtxReadDelegate<SortKey[]> ReadSortKeyArray = JetBrains.Rider.Model.UIAutomation.SortKey.Read.Array();
    public static CtxWriteDelegate<SortKey[]> WriteSortKeyArray = JetBrains.Rider.Model.UIAutomation.SortKey.Write.Array();
    public static CtxReadDelegate<int[]> ReadIntArray = JetBrains.Rd.Impl.Serializers.ReadInt.Array();
    public static CtxWriteDelegate<int[]> WriteIntArray = JetBrains.Rd.Impl.Serializers.WriteInt.Array();
    /// <summary>
    /// Reads the identity, the two strings, then the four reactive members in the order they are
    /// registered.
    /// </summary>
    public static CtxReadDelegate<SnapshotsView> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var id = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var contextMenuActionId = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var filterBySolution = RdProperty<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var items = RdList<DotTraceSnapshotListItem>.Read(ctx, reader, JetBrains.Rider.Model.DotTraceSnapshotListItem.Read, JetBrains.Rider.Model.DotTraceSnapshotListItem.Write);
      var sortKeys = RdProperty<SortKey[]>.Read(ctx, reader, ReadSortKeyArray, WriteSortKeyArray);
      var viewToModelMap = RdProperty<int[]>.Read(ctx, reader, ReadIntArray, WriteIntArray);
      var _result = new SnapshotsView(id, contextMenuActionId, filterBySolution, items, sortKeys, viewToModelMap).WithId(_id);
      return _result;
    };
    /// <summary>
    /// Writes the identity, both strings and the four members through their own RdProperty and
    /// RdList writers, matching Read.
    /// </summary>
    public static CtxWriteDelegate<SnapshotsView> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Id);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.ContextMenuActionId);
      RdProperty<bool>.Write(ctx, writer, value._FilterBySolution);
      RdList<DotTraceSnapshotListItem>.Write(ctx, writer, value._Items);
      RdProperty<SortKey[]>.Write(ctx, writer, value._SortKeys);
      RdProperty<int[]>.Write(ctx, writer, value._ViewToModelMap);
    };
    #region Printable

    public override void Print(PrettyPrinter printer) {
      printer.Println("SnapshotsView (");
      using (printer.IndentCookie()) {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("contextMenuActionId = "); ContextMenuActionId.PrintEx(printer); printer.Println();
        printer.Print("filterBySolution = "); _FilterBySolution.PrintEx(printer); printer.Println();
        printer.Print("items = "); _Items.PrintEx(printer); printer.Println();
        printer.Print("sortKeys = "); _SortKeys.PrintEx(printer); printer.Println();
        printer.Print("viewToModelMap = "); _ViewToModelMap.PrintEx(printer); printer.Println();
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

  /// <summary>A snapshot open in a tab.</summary>
  public sealed class OpenedSnapshot : RdBindableBase {
    /// <summary>
    /// The path is fixed when the snapshot is opened, while TabName and View can be replaced later.
    /// </summary>
    [NotNull] public string Path {get; private set;}
    [NotNull] private readonly RdProperty<string> _TabName;
    [NotNull] private readonly RdProperty<BeControl> _View;
    [NotNull] public IViewableProperty<string> TabName { get { return _TabName; }}
    [NotNull] public IViewableProperty<BeControl> View { get { return _View; }}

    #region Constructors

    /// <summary>
    /// Both properties are marked OptimizeNested and registered as tabName and view, after the path
    /// is checked for null.
    /// </summary>
    private OpenedSnapshot(string path, [NotNull] RdProperty<string> tabName, [NotNull] RdProperty<BeControl> view) {
      if (path == null) throw new ArgumentNullException("path");
      if (tabName == null) throw new ArgumentNullException("tabName");
      if (view == null) throw new ArgumentNullException("view");
      Path = path;
      _TabName = tabName;
      _View = view;
      _TabName.OptimizeNested = true;
      _View.OptimizeNested = true;

      BindableChildren.Add(new KeyValuePair<string, object>("tabName", _TabName));
      BindableChildren.Add(new KeyValuePair<string, object>("view", _View));
    }
    /// <summary>
    /// View is a property holding a whole BeControl tree, carried by BeControl's own serializers.
    /// TabName starts without a value.
    /// </summary>
    public OpenedSnapshot(string path) : this(
      path,
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdProperty<BeControl>(JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write)
    ) {}
    #endregion
    /// <summary>
    /// Reads the identity, the path, the tab name property and the view property, the order Write
    /// uses.
    /// </summary>
    public static CtxReadDelegate<OpenedSnapshot> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var path = JetBrains.Rd.Impl.Serializers.ReadString(ctx, reader);
      var tabName = RdProperty<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var view = RdProperty<BeControl>.Read(ctx, reader, JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write);
      var _result = new OpenedSnapshot(path, tabName, view).WithId(_id);
      return _result;
    };
    public static CtxWriteDelegate<OpenedSnapshot> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      JetBrains.Rd.Impl.Serializers.WriteString(ctx, writer, value.Path);
      RdProperty<string>.Write(ctx, writer, value._TabName);
      RdProperty<BeControl>.Write(ctx, writer, value._View);
    };
    #region Printable

    public override void Print(PrettyPrinter printer) {
      printer.Println("OpenedSnapshot (");
      using (printer.IndentCookie()) {
        printer.Print("path = "); Path.PrintEx(printer); printer.Println();
        printer.Print("tabName = "); _TabName.PrintEx(printer); printer.Println();
        printer.Print("view = "); _View.PrintEx(printer); printer.Println();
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

  /// <summary>A configuration in the dialog's list, its name following the edits.</summary>
  public sealed class LiveConfigurationView : RdBindableBase {
    /// <summary>
    /// Unlike ConfigurationView, the name here is a live property, while the id, icon and
    /// availability are fixed. The dialog's list can show a rename without replacing the entry.
    /// </summary>
    [NotNull] public ConfigurationId Id {get; private set;}
    [CanBeNull] public IconModel Icon {get; private set;}
    public bool IsAvailable {get; private set;}
    [NotNull] private readonly RdProperty<string> _Name;
    [NotNull] public IViewableProperty<string> Name { get { return _Name; }}

    #region Constructors

    /// <summary>
    /// The id and the name property are null-checked, while the icon may be null.
    /// </summary>
    private LiveConfigurationView(ConfigurationId id, IconModel icon, bool isAvailable, [NotNull] RdProperty<string> name) {
      if (id == null) throw new ArgumentNullException("id");
      if (name == null) throw new ArgumentNullException("name");
      Id = id;
      Icon = icon;
      IsAvailable = isAvailable;
      _Name = name;
      _Name.OptimizeNested = true;

      BindableChildren.Add(new KeyValuePair<string, object>("name", _Name));
    }
    /// <summary>
    /// The name property starts with no value here and has to be set separately.
    /// </summary>
    public LiveConfigurationView(ConfigurationId id, IconModel icon, bool isAvailable) : this(
      id,
      icon,
      isAvailable,
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString)
    ) {}
    #endregion
    /// <summary>
    /// The same nullable icon wrappers as in ConfigurationView, built from IconModel's delegates.
    /// </summary>
    public static CtxReadDelegate<IconModel> ReadIconModelNullable = JetBrains.Rider.Model.IconModel.Read.NullableClass();
    public static CtxWriteDelegate<IconModel> WriteIconModelNullable = JetBrains.Rider.Model.IconModel.Write.NullableClass();
    /// <summary>
    /// Reads the RdId first, then the id, the optional icon, the flag and the name property, the
    /// order Write uses.
    /// </summary>
    public static CtxReadDelegate<LiveConfigurationView> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var id = JetBrains.Rider.Model.ConfigurationId.Read(ctx, reader);
      var icon = ReadIconModelNullable(ctx, reader);
      var isAvailable = JetBrains.Rd.Impl.Serializers.ReadBool(ctx, reader);
      var name = RdProperty<string>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var _result = new LiveConfigurationView(id, icon, isAvailable, name).WithId(_id);
      return _result;
    };
    /// <summary>
    /// Writes the fixed fields before the live name, so a reader sees the id and icon before the
    /// property is attached.
    /// </summary>
    public static CtxWriteDelegate<LiveConfigurationView> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      JetBrains.Rider.Model.ConfigurationId.Write(ctx, writer, value.Id);
      WriteIconModelNullable(ctx, writer, value.Icon);
      JetBrains.Rd.Impl.Serializers.WriteBool(ctx, writer, value.IsAvailable);
      RdProperty<string>.Write(ctx, writer, value._Name);
    };
    #region Printable

    public override void Print(PrettyPrinter printer) {
      printer.Println("LiveConfigurationView (");
      using (printer.IndentCookie()) {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("icon = "); Icon.PrintEx(printer); printer.Println();
        printer.Print("isAvailable = "); IsAvailable.PrintEx(printer); printer.Println();
        printer.Print("name = "); _Name.PrintEx(printer); printer.Println();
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

  /// <summary>The profiling configurations dialog the frontend opened.</summary>
  public sealed class EditConfigurationsDialog : RdBindableBase {
    /// <summary>
    /// ProfileAction is fixed for the dialog and travels as an int through the cast-based pair
    /// below.
    /// </summary>
    public ProfilingAction ProfileAction {get; private set;}
    [NotNull] private readonly RdList<LiveConfigurationView> _Configurations;
    /// <summary>
    /// SelectedId uses the nullable ConfigurationId wrappers, so the property can hold null when no
    /// configuration is selected. The Clone and Remove signals use ConfigurationId's plain reader
    /// and writer.
    /// </summary>
    [NotNull] private readonly RdProperty<ConfigurationId> _SelectedId;
    [NotNull] private readonly RdProperty<BeControl> _SelectedView;
    /// <summary>
    /// Add carries a template id, Clone and Remove carry a configuration id, and Move carries an id
    /// with an offset. Save carries no data.
    /// </summary>
    [NotNull] private readonly RdSignal<TemplateId> _Add;
    [NotNull] private readonly RdSignal<ConfigurationId> _Clone;
    [NotNull] private readonly RdSignal<ConfigurationId> _Remove;
    [NotNull] private readonly RdSignal<MoveConfiguration> _Move;
    [NotNull] private readonly RdSignal<JetBrains.Core.Unit> _Save;
    [NotNull] public IViewableList<LiveConfigurationView> Configurations { get { return _Configurations; }}
    [NotNull] public IViewableProperty<ConfigurationId> SelectedId { get { return _SelectedId; }}
    [NotNull] public IViewableProperty<BeControl> SelectedView { get { return _SelectedView; }}
    [NotNull] public ISignal<TemplateId> Add { get { return _Add; }}
    [NotNull] public ISignal<ConfigurationId> Clone { get { return _Clone; }}
    [NotNull] public ISignal<ConfigurationId> Remove { get { return _Remove; }}
    [NotNull] public ISignal<MoveConfiguration> Move { get { return _Move; }}
    [NotNull] public ISignal<JetBrains.Core.Unit> Save { get { return _Save; }}

    #region Constructors

    /// <summary>
    /// All eight reactive arguments are null-checked. ProfileAction is an enum value and cannot be
    /// null.
    /// </summary>
    private EditConfigurationsDialog(ProfilingAction profileAction, [NotNull] RdList<LiveConfigurationView> configurations, [NotNull] RdProperty<ConfigurationId> selectedId, [NotNull] RdProperty<BeControl> selectedView, [NotNull] RdSignal<TemplateId> add, [NotNull] RdSignal<ConfigurationId> clone, [NotNull] RdSignal<ConfigurationId> remove, [NotNull] RdSignal<MoveConfiguration> move, [NotNull] RdSignal<JetBrains.Core.Unit> save) {
      if (configurations == null) throw new ArgumentNullException("configurations");
      if (selectedId == null) throw new ArgumentNullException("selectedId");
      if (selectedView == null) throw new ArgumentNullException("selectedView");
      if (add == null) throw new ArgumentNullException("add");
      if (clone == null) throw new ArgumentNullException("clone");
      if (remove == null) throw new ArgumentNullException("remove");
      if (move == null) throw new ArgumentNullException("move");
      if (save == null) throw new ArgumentNullException("save");
      ProfileAction = profileAction;
      _Configurations = configurations;
      _SelectedId = selectedId;
      _SelectedView = selectedView;
      _Add = add;
      _Clone = clone;
      _Remove = remove;
      _Move = move;
      _Save = save;
      // Only SelectedId and SelectedView are marked OptimizeNested. The list and the five signals
      // are not.
      _SelectedId.OptimizeNested = true;
      _SelectedView.OptimizeNested = true;

      BindableChildren.Add(new KeyValuePair<string, object>("configurations", _Configurations));
      BindableChildren.Add(new KeyValuePair<string, object>("selectedId", _SelectedId));
      BindableChildren.Add(new KeyValuePair<string, object>("selectedView", _SelectedView));
      BindableChildren.Add(new KeyValuePair<string, object>("add", _Add));
      BindableChildren.Add(new KeyValuePair<string, object>("clone", _Clone));
      BindableChildren.Add(new KeyValuePair<string, object>("remove", _Remove));
      BindableChildren.Add(new KeyValuePair<string, object>("move", _Move));
      BindableChildren.Add(new KeyValuePair<string, object>("save", _Save));
    }
    /// <summary>
    /// Configurations starts empty, and SelectedId and SelectedView start without a value. Each
    /// signal is a fresh object with its own serializers.
    /// </summary>
    public EditConfigurationsDialog(ProfilingAction profileAction) : this(
      profileAction,
      new RdList<LiveConfigurationView>(JetBrains.Rider.Model.LiveConfigurationView.Read, JetBrains.Rider.Model.LiveConfigurationView.Write),
      new RdProperty<ConfigurationId>(ReadConfigurationIdNullable, WriteConfigurationIdNullable),
      new RdProperty<BeControl>(JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write),
      new RdSignal<TemplateId>(JetBrains.Rider.Model.TemplateId.Read, JetBrains.Rider.Model.TemplateId.Write),
      new RdSignal<ConfigurationId>(JetBrains.Rider.Model.ConfigurationId.Read, JetBrains.Rider.Model.ConfigurationId.Write),
      new RdSignal<ConfigurationId>(JetBrains.Rider.Model.ConfigurationId.Read, JetBrains.Rider.Model.ConfigurationId.Write),
      new RdSignal<MoveConfiguration>(JetBrains.Rider.Model.MoveConfiguration.Read, JetBrains.Rider.Model.MoveConfiguration.Write),
      new RdSignal<JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid)
    ) {}
    #endregion
    /// <summary>
    /// ProfilingAction goes out as its int and comes back by cast, with no check that the int names
    /// a member. The nullable ConfigurationId wrappers below serve only SelectedId.
    /// </summary>
    public static CtxReadDelegate<ProfilingAction> ReadProfilingAction = new CtxReadDelegate<ProfilingAction>((ctx, reader) => (ProfilingAction) reader.ReadInt());
    public static CtxWriteDelegate<ProfilingAction> WriteProfilingAction = new CtxWriteDelegate<ProfilingAction>((ctx, writer, value) => writer.Write((int) value));
    public static CtxReadDelegate<ConfigurationId> ReadConfigurationIdNullable = JetBrains.Rider.Model.ConfigurationId.Read.NullableClass();
    public static CtxWriteDelegate<ConfigurationId> WriteConfigurationIdNullable = JetBrains.Rider.Model.ConfigurationId.Write.NullableClass();
    /// <summary>
    /// Reads the RdId, the action, the configuration list, the two selection properties and the
    /// five signals, in Write's order.
    /// </summary>
    public static CtxReadDelegate<EditConfigurationsDialog> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var profileAction = ReadProfilingAction(ctx, reader);
      var configurations = RdList<LiveConfigurationView>.Read(ctx, reader, JetBrains.Rider.Model.LiveConfigurationView.Read, JetBrains.Rider.Model.LiveConfigurationView.Write);
      var selectedId = RdProperty<ConfigurationId>.Read(ctx, reader, ReadConfigurationIdNullable, WriteConfigurationIdNullable);
      var selectedView = RdProperty<BeControl>.Read(ctx, reader, JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write);
      var add = RdSignal<TemplateId>.Read(ctx, reader, JetBrains.Rider.Model.TemplateId.Read, JetBrains.Rider.Model.TemplateId.Write);
      var clone = RdSignal<ConfigurationId>.Read(ctx, reader, JetBrains.Rider.Model.ConfigurationId.Read, JetBrains.Rider.Model.ConfigurationId.Write);
      var remove = RdSignal<ConfigurationId>.Read(ctx, reader, JetBrains.Rider.Model.ConfigurationId.Read, JetBrains.Rider.Model.ConfigurationId.Write);
      var move = RdSignal<MoveConfiguration>.Read(ctx, reader, JetBrains.Rider.Model.MoveConfiguration.Read, JetBrains.Rider.Model.MoveConfiguration.Write);
      var save = RdSignal<JetBrains.Core.Unit>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid);
      var _result = new EditConfigurationsDialog(profileAction, configurations, selectedId, selectedView, add, clone, remove, move, save).WithId(_id);
      return _result;
    };
    /// <summary>
    /// Mirrors Read exactly: the identity, the action, the list, the two properties, then add,
    /// clone, remove, move and save.
    /// </summary>
    public static CtxWriteDelegate<EditConfigurationsDialog> Write = (ctx, writer, value) => {
      value.RdId.Write(writer);
      WriteProfilingAction(ctx, writer, value.ProfileAction);
      RdList<LiveConfigurationView>.Write(ctx, writer, value._Configurations);
      RdProperty<ConfigurationId>.Write(ctx, writer, value._SelectedId);
      RdProperty<BeControl>.Write(ctx, writer, value._SelectedView);
      RdSignal<TemplateId>.Write(ctx, writer, value._Add);
      RdSignal<ConfigurationId>.Write(ctx, writer, value._Clone);
      RdSignal<ConfigurationId>.Write(ctx, writer, value._Remove);
      RdSignal<MoveConfiguration>.Write(ctx, writer, value._Move);
      RdSignal<JetBrains.Core.Unit>.Write(ctx, writer, value._Save);
    };
    #region Printable

    /// <summary>
    /// Prints the action, the list, both selection properties and each of the five signals inside
    /// one indented block.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("EditConfigurationsDialog (");
      using (printer.IndentCookie()) {
        printer.Print("profileAction = "); ProfileAction.PrintEx(printer); printer.Println();
        printer.Print("configurations = "); _Configurations.PrintEx(printer); printer.Println();
        printer.Print("selectedId = "); _SelectedId.PrintEx(printer); printer.Println();
        printer.Print("selectedView = "); _SelectedView.PrintEx(printer); printer.Println();
        printer.Print("add = "); _Add.PrintEx(printer); printer.Println();
        printer.Print("clone = "); _Clone.PrintEx(printer); printer.Println();
        printer.Print("remove = "); _Remove.PrintEx(printer); printer.Println();
        printer.Print("move = "); _Move.PrintEx(printer); printer.Println();
        printer.Print("save = "); _Save.PrintEx(printer); printer.Println();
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

}
