/*
 * Declares the DPA model as an extension of the Rider solution model, together with the argument,
 * result and state classes it carries. Each class serializes through static Read and Write
 * delegates that handle its fields in one fixed order. The model registers each of its properties,
 * signals and calls under a string name. GetDpaModel returns the solution's instance under the key
 * "dpaModel", creating it on first use. Constructors reject null for NotNull members, except
 * DetachEventName, which turns null into an empty string.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model.UIAutomation;

// The DPA plug-in's Rider model on a solution: whether DPA is on, the run and attach of a process under DPA, the status
// bar indicator and the tool window's tabs.
namespace JetBrains.Rider.Model
{
  /// <summary>
  /// Properties keep a current value and signals carry one-off events. The two calls send arguments
  /// and await a result from the other side.
  /// </summary>
  public class DpaModel : RdExtBase
  {
    /// <summary>
    /// These are the backing entities. The public members expose the properties and signals only as
    /// IViewableProperty and ISignal, while the calls stay RdCall.
    /// </summary>
    [NotNull] private readonly RdProperty<bool> _Enabled;
    [NotNull] private readonly RdSignal<bool> _SetEnabled;
    [NotNull] private readonly RdCall<PrepareForRunArgs, PrepareForRunResult> _PrepareForRun;
    [NotNull] private readonly RdCall<AttachArgs, AttachResult> _Attach;
    [NotNull] private readonly RdSignal<DetachSessionArgs> _DetachSession;
    [NotNull] private readonly RdProperty<bool> _IsToolWindowVisible;
    [NotNull] private readonly RdSignal<bool> _ActivateToolWindow;
    [NotNull] private readonly RdProperty<StatusBarState> _StatusBarState;
    [NotNull] private readonly RdProperty<BeControl> _IssuesTab;
    [NotNull] private readonly RdProperty<BeControl> _ThresholdsTab;
    [NotNull] private readonly RdSignal<string> _ReportActivityId;

    [NotNull] public IViewableProperty<bool> Enabled => _Enabled;
    [NotNull] public ISignal<bool> SetEnabled => _SetEnabled;
    [NotNull] public RdCall<PrepareForRunArgs, PrepareForRunResult> PrepareForRun => _PrepareForRun;
    [NotNull] public RdCall<AttachArgs, AttachResult> Attach => _Attach;
    [NotNull] public ISignal<DetachSessionArgs> DetachSession => _DetachSession;
    [NotNull] public IViewableProperty<bool> IsToolWindowVisible => _IsToolWindowVisible;
    [NotNull] public ISignal<bool> ActivateToolWindow => _ActivateToolWindow;
    [NotNull] public IViewableProperty<StatusBarState> StatusBarState => _StatusBarState;
    [NotNull] public IViewableProperty<BeControl> IssuesTab => _IssuesTab;
    [NotNull] public IViewableProperty<BeControl> ThresholdsTab => _ThresholdsTab;
    [NotNull] public ISignal<string> ReportActivityId => _ReportActivityId;

    /// <summary>
    /// The constructor is internal, so code outside the assembly gets an instance through
    /// GetDpaModel. Each entity receives its reader and writer, and only _IsToolWindowVisible is
    /// given a starting value, false.
    /// </summary>
    internal DpaModel()
    {
      _Enabled = new RdProperty<bool>(Serializers.ReadBool, Serializers.WriteBool);
      _SetEnabled = new RdSignal<bool>(Serializers.ReadBool, Serializers.WriteBool);
      _PrepareForRun = new RdCall<PrepareForRunArgs, PrepareForRunResult>(PrepareForRunArgs.Read, PrepareForRunArgs.Write, PrepareForRunResult.Read, PrepareForRunResult.Write);
      _Attach = new RdCall<AttachArgs, AttachResult>(AttachArgs.Read, AttachArgs.Write, AttachResult.Read, AttachResult.Write);
      _DetachSession = new RdSignal<DetachSessionArgs>(DetachSessionArgs.Read, DetachSessionArgs.Write);
      _IsToolWindowVisible = new RdProperty<bool>(Serializers.ReadBool, Serializers.WriteBool, false);
      _ActivateToolWindow = new RdSignal<bool>(Serializers.ReadBool, Serializers.WriteBool);
      _StatusBarState = new RdProperty<StatusBarState>(Model.StatusBarState.Read, Model.StatusBarState.Write);
      _IssuesTab = new RdProperty<BeControl>(BeControl.Read, BeControl.Write);
      _ThresholdsTab = new RdProperty<BeControl>(BeControl.Read, BeControl.Write);
      _ReportActivityId = new RdSignal<string>(Serializers.ReadString, Serializers.WriteString);
      // Each name is how an entity is matched with its counterpart on the other side, so the names
      // must be the same on both.
      BindableChildren.Add(new KeyValuePair<string, object>("enabled", _Enabled));
      BindableChildren.Add(new KeyValuePair<string, object>("setEnabled", _SetEnabled));
      BindableChildren.Add(new KeyValuePair<string, object>("prepareForRun", _PrepareForRun));
      BindableChildren.Add(new KeyValuePair<string, object>("attach", _Attach));
      BindableChildren.Add(new KeyValuePair<string, object>("detachSession", _DetachSession));
      BindableChildren.Add(new KeyValuePair<string, object>("isToolWindowVisible", _IsToolWindowVisible));
      BindableChildren.Add(new KeyValuePair<string, object>("activateToolWindow", _ActivateToolWindow));
      BindableChildren.Add(new KeyValuePair<string, object>("statusBarState", _StatusBarState));
      BindableChildren.Add(new KeyValuePair<string, object>("issuesTab", _IssuesTab));
      BindableChildren.Add(new KeyValuePair<string, object>("thresholdsTab", _ThresholdsTab));
      BindableChildren.Add(new KeyValuePair<string, object>("reportActivityId", _ReportActivityId));
    }

    /// <summary>
    /// A fixed constant that identifies this model to the protocol; nothing here computes it.
    /// </summary>
    protected override long SerializationHash => 6418249725101482273L;

    protected override Action<ISerializers> Register => RegisterDeclaredTypesSerializers;

    /// <summary>
    /// Registers only the model type, once per serializers object. The data classes are serialized
    /// by their own static delegates, which are passed in the constructor rather than looked up.
    /// </summary>
    public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
    {
      serializers.RegisterToplevelOnce(typeof(DpaModel), RegisterDeclaredTypesSerializers);
    }
  }

  /// <summary>
  /// Sent as its int ordinal, Success 0 through InternalError 5, so reordering the members changes
  /// what a received number means.
  /// </summary>
  public enum PreparationResult {
    Success,
    NotSupported,
    StartSessionFailed,
    DebuggingDisabled,
    DpaLoadFailed,
    InternalError
  }

  /// <summary>
  /// The request to prepare a launch. The configuration may be null, but the executable path may
  /// not.
  /// </summary>
  public sealed class PrepareForRunArgs : IPrintable
  {
    [CanBeNull] public RdConfigurationAndPlatform Configuration { get; }
    public bool Attach { get; }
    [NotNull] public string ExePath { get; }

    public PrepareForRunArgs([CanBeNull] RdConfigurationAndPlatform configuration, bool attach, [NotNull] string exePath)
    {
      Configuration = configuration;
      Attach = attach;
      ExePath = exePath ?? throw new ArgumentNullException(nameof(exePath));
    }

    public void Deconstruct(out RdConfigurationAndPlatform configuration, out bool attach, out string exePath)
    {
      configuration = Configuration;
      attach = Attach;
      exePath = ExePath;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the read order is configuration, Attach, ExePath,
    /// which must mirror Write below.
    /// </summary>
    public static CtxReadDelegate<PrepareForRunArgs> Read = (ctx, reader) =>
      new PrepareForRunArgs(RdConfigurationAndPlatform.Read.NullableClass()(ctx, reader), reader.ReadBool(), reader.ReadString());

    public static CtxWriteDelegate<PrepareForRunArgs> Write = (ctx, writer, value) =>
    {
      // NullableClass wraps the configuration's delegate so that a null configuration can be
      // written and read back.
      RdConfigurationAndPlatform.Write.NullableClass()(ctx, writer, value.Configuration);
      writer.Write(value.Attach);
      writer.Write(value.ExePath);
    };

    public void Print(PrettyPrinter printer) => printer.Print($"PrepareForRunArgs ({Configuration.PrintToString()}, attach = {Attach}, {ExePath})");
  }

  public sealed class PrepareForRunResult : IPrintable
  {
    public PreparationResult Result { get; }
    public int SessionId { get; }
    public long Handle { get; }
    public int OwnerPid { get; }
    [NotNull] public string DetachEventName { get; }

    /// <summary>
    /// A null detachEventName becomes empty, and the constructor is the only setter, so
    /// DetachEventName is never null and a null sent arrives as "".
    /// </summary>
    public PrepareForRunResult(PreparationResult result, int sessionId, long handle, int ownerPid, [CanBeNull] string detachEventName)
    {
      Result = result;
      SessionId = sessionId;
      Handle = handle;
      OwnerPid = ownerPid;
      DetachEventName = detachEventName ?? string.Empty;
    }

    /// <summary>
    /// Reads the result as an int, then the session id, the 64-bit handle, the owner pid and the
    /// event name, in the order Write writes them.
    /// </summary>
    public static CtxReadDelegate<PrepareForRunResult> Read = (ctx, reader) =>
      new PrepareForRunResult((PreparationResult) reader.ReadInt(), reader.ReadInt(), reader.ReadLong(), reader.ReadInt(), reader.ReadString());

    public static CtxWriteDelegate<PrepareForRunResult> Write = (ctx, writer, value) =>
    {
      writer.Write((int) value.Result);
      writer.Write(value.SessionId);
      writer.Write(value.Handle);
      writer.Write(value.OwnerPid);
      writer.Write(value.DetachEventName);
    };

    /// <summary>
    /// Success, session 3, handle 100, pid 42 and name e print as PrepareForRunResult (Success,
    /// session 3, handle 100 of 42, "e").
    /// </summary>
    public void Print(PrettyPrinter printer) =>
      printer.Print($"PrepareForRunResult ({Result}, session {SessionId}, handle {Handle} of {OwnerPid}, \"{DetachEventName}\")");
  }

  /// <summary>
  /// Carries the same fields as PrepareForRunArgs, plus whether to debug and the id of the process.
  /// </summary>
  public sealed class AttachArgs : IPrintable
  {
    [CanBeNull] public RdConfigurationAndPlatform Configuration { get; }
    public bool Attach { get; }
    public bool Debug { get; }
    [NotNull] public string ExePath { get; }
    public int Pid { get; }

    public AttachArgs([CanBeNull] RdConfigurationAndPlatform configuration, bool attach, bool debug, [NotNull] string exePath, int pid)
    {
      Configuration = configuration;
      Attach = attach;
      Debug = debug;
      ExePath = exePath ?? throw new ArgumentNullException(nameof(exePath));
      Pid = pid;
    }

    public void Deconstruct(out RdConfigurationAndPlatform configuration, out bool attach, out bool debug, out string exePath, out int pid)
    {
      configuration = Configuration;
      attach = Attach;
      debug = Debug;
      exePath = ExePath;
      pid = Pid;
    }

    /// <summary>
    /// The order is configuration, Attach, Debug, ExePath, Pid; the two bools are told apart only
    /// by position.
    /// </summary>
    public static CtxReadDelegate<AttachArgs> Read = (ctx, reader) =>
      new AttachArgs(RdConfigurationAndPlatform.Read.NullableClass()(ctx, reader), reader.ReadBool(), reader.ReadBool(), reader.ReadString(), reader.ReadInt());

    public static CtxWriteDelegate<AttachArgs> Write = (ctx, writer, value) =>
    {
      RdConfigurationAndPlatform.Write.NullableClass()(ctx, writer, value.Configuration);
      writer.Write(value.Attach);
      writer.Write(value.Debug);
      writer.Write(value.ExePath);
      writer.Write(value.Pid);
    };

    public void Print(PrettyPrinter printer) =>
      printer.Print($"AttachArgs ({Configuration.PrintToString()}, attach = {Attach}, debug = {Debug}, {ExePath}, pid {Pid})");
  }

  /// <summary>
  /// The reply to Attach: its outcome and the session id.
  /// </summary>
  public sealed class AttachResult : IPrintable
  {
    public PreparationResult Result { get; }
    public int SessionId { get; }

    public AttachResult(PreparationResult result, int sessionId)
    {
      Result = result;
      SessionId = sessionId;
    }

    /// <summary>
    /// Reads the outcome, then the session id, as Write writes them.
    /// </summary>
    public static CtxReadDelegate<AttachResult> Read = (ctx, reader) => new AttachResult((PreparationResult) reader.ReadInt(), reader.ReadInt());

    public static CtxWriteDelegate<AttachResult> Write = (ctx, writer, value) =>
    {
      writer.Write((int) value.Result);
      writer.Write(value.SessionId);
    };

    public void Print(PrettyPrinter printer) => printer.Print($"AttachResult ({Result}, session {SessionId})");
  }

  /// <summary>
  /// Names the session to detach and its build configuration, which may be null.
  /// </summary>
  public sealed class DetachSessionArgs : IPrintable
  {
    [CanBeNull] public RdConfigurationAndPlatform BuildConfigurationId { get; }
    public int SessionId { get; }

    public DetachSessionArgs([CanBeNull] RdConfigurationAndPlatform buildConfigurationId, int sessionId)
    {
      BuildConfigurationId = buildConfigurationId;
      SessionId = sessionId;
    }

    /// <summary>
    /// The nullable configuration comes first, then the session id.
    /// </summary>
    public static CtxReadDelegate<DetachSessionArgs> Read = (ctx, reader) =>
      new DetachSessionArgs(RdConfigurationAndPlatform.Read.NullableClass()(ctx, reader), reader.ReadInt());

    public static CtxWriteDelegate<DetachSessionArgs> Write = (ctx, writer, value) =>
    {
      RdConfigurationAndPlatform.Write.NullableClass()(ctx, writer, value.BuildConfigurationId);
      writer.Write(value.SessionId);
    };

    public void Print(PrettyPrinter printer) => printer.Print($"DetachSessionArgs ({BuildConfigurationId.PrintToString()}, session {SessionId})");
  }

  /// <summary>The status bar's indicator: its icons (an animation when several), tooltip and issue count.</summary>
  public sealed class StatusBarState : IPrintable
  {
    [NotNull] public List<IconModel> Icons { get; }
    [NotNull] public string Tooltip { get; }
    public int IssuesCount { get; }

    public StatusBarState([NotNull] List<IconModel> icons, [NotNull] string tooltip, int issuesCount)
    {
      // Icons and tooltip must not be null; IssuesCount takes any int.
      Icons = icons ?? throw new ArgumentNullException(nameof(icons));
      Tooltip = tooltip ?? throw new ArgumentNullException(nameof(tooltip));
      IssuesCount = issuesCount;
    }

    /// <summary>
    /// The icon list is read element by element with IconModel.Read, then the tooltip and the
    /// count.
    /// </summary>
    public static CtxReadDelegate<StatusBarState> Read = (ctx, reader) =>
      new StatusBarState(SerializersEx.List(IconModel.Read)(ctx, reader), reader.ReadString(), reader.ReadInt());

    public static CtxWriteDelegate<StatusBarState> Write = (ctx, writer, value) =>
    {
      SerializersEx.List(IconModel.Write)(ctx, writer, value.Icons);
      writer.Write(value.Tooltip);
      writer.Write(value.IssuesCount);
    };

    /// <summary>
    /// Prints the tooltip and the count first, then the icon list, and closes with a parenthesis.
    /// </summary>
    public void Print(PrettyPrinter printer)
    {
      printer.Print($"StatusBarState (\"{Tooltip}\", {IssuesCount} issues, ");
      Icons.PrintEx(printer);
      printer.Print(")");
    }
  }

  public static class SolutionDpaModelEx
  {
    /// <summary>
    /// The factory runs only when the solution has no extension under "dpaModel". Later calls
    /// return that same instance, so all callers share one model.
    /// </summary>
    public static DpaModel GetDpaModel(this JetBrains.Rider.Model.Solution solution) =>
      solution.GetOrCreateExtension("dpaModel", () => new DpaModel());
  }
}
