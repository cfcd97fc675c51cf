// The dotTrace plug-in's Rider model on a solution (generated style): the disk management toolbar that the IDE core sets,
// and what the Rider plug-in (022) exchanges with the frontend: the profiling requests, the session, the configurations, the
// snapshot list and the opened snapshots.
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

namespace JetBrains.Rider.Model
{
  /// <summary>The dotTrace plug-in's model, an extension of the solution.</summary>
  public class DotTraceHost : RdExtBase {
    /// <summary>
    /// Each protocol entity is created once, by the internal constructor, and is kept for the
    /// model's whole life. Because the readonly fields are never reassigned, handlers subscribed
    /// through the public getters always stay on the same object.
    /// </summary>
    [NotNull] private readonly RdProperty<BeControl> _DiskManagementToolbar;
    [NotNull] private readonly RdProperty<bool> _CanStartProfiling;
    [NotNull] private readonly RdProperty<bool> _DisableProfiling;
    [NotNull] private readonly RdProperty<DotTraceActiveSession> _ActiveSession;
    /// <summary>
    /// The three request calls answer with Unit, so the caller learns only whether the handler
    /// finished or failed, never a result value.
    /// </summary>
    [NotNull] private readonly RdCall<DotTraceProfileRequest, JetBrains.Core.Unit> _ProfileRequestCall;
    [NotNull] private readonly RdCall<DotTraceUnityProfileRequest, JetBrains.Core.Unit> _UnityProfileRequestCall;
    [NotNull] private readonly RdCall<DotTraceAttachRequest, JetBrains.Core.Unit> _AttachRequestCall;
    /// <summary>
    /// This call works the other way round: the request carries nothing (Unit, written with
    /// WriteVoid) and the answer is the list of RdProfilingCore entries.
    /// </summary>
    [NotNull] private readonly RdCall<JetBrains.Core.Unit, List<RdProfilingCore>> _UpdateProcessesListRequest;
    [NotNull] private readonly RdProperty<JetBrains.Rider.Model.OsAndRuntime> _OsAndRuntime;
    [NotNull] private readonly RdProperty<string> _CoreLogOptions;
    /// <summary>
    /// Both active-configuration properties go through the NullableClass serializers, so a null
    /// ConfigurationId can be sent as a value.
    /// </summary>
    [NotNull] private readonly RdProperty<ConfigurationId> _ActiveProfileConfiguration;
    [NotNull] private readonly RdProperty<ConfigurationId> _ActiveAttachConfiguration;
    /// <summary>
    /// Each list property sends a whole List as one value. The property sees a change only when a
    /// new value is set, so adding to the current List in place, or setting the same instance
    /// again, does not reach the other side.
    /// </summary>
    [NotNull] private readonly RdProperty<List<ConfigurationView>> _AllProfileConfigurations;
    [NotNull] private readonly RdProperty<List<ConfigurationView>> _AllAttachConfigurations;
    [NotNull] private readonly RdProperty<List<TemplateView>> _AllTemplates;
    [NotNull] private readonly RdProperty<bool> _IsAttachPossible;
    [NotNull] private readonly RdProperty<JetBrains.Rider.Model.EditConfigurationsDialog> _EditConfigurationsDialog;
    [NotNull] private readonly RdProperty<JetBrains.Rider.Model.SnapshotsView> _SnapshotsView;
    /// <summary>
    /// Unlike the List-valued properties, this is an RdList, so single additions and removals of
    /// opened snapshots are synchronised as they happen, without resending the whole list.
    /// </summary>
    [NotNull] private readonly RdList<OpenedSnapshot> _OpenedSnapshots;
    [NotNull] private readonly RdProperty<string> _OpenedSnapshotPath;
    /// <summary>
    /// A signal keeps no value: only handlers that are subscribed when it fires see the path.
    /// </summary>
    [NotNull] private readonly RdSignal<string> _CloseSnapshotByPathRequest;
    [NotNull] private readonly RdProperty<bool> _DiskManagementTabIsEnabled;
    [NotNull] private readonly RdProperty<BeControl> _DiskManagementTab;
    /// <summary>
    /// This field has no public getter. The only way to use it here is to fire it through
    /// ActivateToolWindow, and nothing in this class subscribes to it.
    /// </summary>
    [NotNull] private readonly RdSignal<bool> _ActivateToolWindow;
    /// <summary>
    /// The getters hand out the fields typed as viewable interfaces, so callers see properties, a
    /// list and signals but not their serialisation. The calls keep their RdCall type, through
    /// which a handler is set or a request is started.
    /// </summary>
    [NotNull] public IViewableProperty<BeControl> DiskManagementToolbar { get { return _DiskManagementToolbar; }}
    [NotNull] public IViewableProperty<bool> CanStartProfiling { get { return _CanStartProfiling; }}
    [NotNull] public IViewableProperty<bool> DisableProfiling { get { return _DisableProfiling; }}
    [NotNull] public IViewableProperty<DotTraceActiveSession> ActiveSession { get { return _ActiveSession; }}
    [NotNull] public RdCall<DotTraceProfileRequest, JetBrains.Core.Unit> ProfileRequestCall { get { return _ProfileRequestCall; }}
    [NotNull] public RdCall<DotTraceUnityProfileRequest, JetBrains.Core.Unit> UnityProfileRequestCall { get { return _UnityProfileRequestCall; }}
    [NotNull] public RdCall<DotTraceAttachRequest, JetBrains.Core.Unit> AttachRequestCall { get { return _AttachRequestCall; }}
    [NotNull] public RdCall<JetBrains.Core.Unit, List<RdProfilingCore>> UpdateProcessesListRequest { get { return _UpdateProcessesListRequest; }}
    [NotNull] public IViewableProperty<JetBrains.Rider.Model.OsAndRuntime> OsAndRuntime { get { return _OsAndRuntime; }}
    [NotNull] public IViewableProperty<string> CoreLogOptions { get { return _CoreLogOptions; }}
    [NotNull] public IViewableProperty<ConfigurationId> ActiveProfileConfiguration { get { return _ActiveProfileConfiguration; }}
    [NotNull] public IViewableProperty<ConfigurationId> ActiveAttachConfiguration { get { return _ActiveAttachConfiguration; }}
    [NotNull] public IViewableProperty<List<ConfigurationView>> AllProfileConfigurations { get { return _AllProfileConfigurations; }}
    [NotNull] public IViewableProperty<List<ConfigurationView>> AllAttachConfigurations { get { return _AllAttachConfigurations; }}
    [NotNull] public IViewableProperty<List<TemplateView>> AllTemplates { get { return _AllTemplates; }}
    [NotNull] public IViewableProperty<bool> IsAttachPossible { get { return _IsAttachPossible; }}
    [NotNull] public IViewableProperty<JetBrains.Rider.Model.EditConfigurationsDialog> EditConfigurationsDialog { get { return _EditConfigurationsDialog; }}
    [NotNull] public IViewableProperty<JetBrains.Rider.Model.SnapshotsView> SnapshotsView { get { return _SnapshotsView; }}
    [NotNull] public IViewableList<OpenedSnapshot> OpenedSnapshots { get { return _OpenedSnapshots; }}
    [NotNull] public IViewableProperty<string> OpenedSnapshotPath { get { return _OpenedSnapshotPath; }}
    [NotNull] public ISignal<string> CloseSnapshotByPathRequest { get { return _CloseSnapshotByPathRequest; }}
    [NotNull] public IViewableProperty<bool> DiskManagementTabIsEnabled { get { return _DiskManagementTabIsEnabled; }}
    [NotNull] public IViewableProperty<BeControl> DiskManagementTab { get { return _DiskManagementTab; }}

    #region Constructors

    /// <summary>
    /// Called only by the internal constructor shown below. All null checks run before any field is
    /// stored, and the fields are stored before the setup and registration steps, so no child is
    /// registered while another is still missing.
    /// </summary>
    private DotTraceHost([NotNull] RdProperty<BeControl> diskManagementToolbar, [NotNull] RdProperty<bool> canStartProfiling, [NotNull] RdProperty<bool> disableProfiling, [NotNull] RdProperty<DotTraceActiveSession> activeSession, [NotNull] RdCall<DotTraceProfileRequest, JetBrains.Core.Unit> profileRequestCall, [NotNull] RdCall<DotTraceUnityProfileRequest, JetBrains.Core.Unit> unityProfileRequestCall, [NotNull] RdCall<DotTraceAttachRequest, JetBrains.Core.Unit> attachRequestCall, [NotNull] RdCall<JetBrains.Core.Unit, List<RdProfilingCore>> updateProcessesListRequest, [NotNull] RdProperty<JetBrains.Rider.Model.OsAndRuntime> osAndRuntime, [NotNull] RdProperty<string> coreLogOptions, [NotNull] RdProperty<ConfigurationId> activeProfileConfiguration, [NotNull] RdProperty<ConfigurationId> activeAttachConfiguration, [NotNull] RdProperty<List<ConfigurationView>> allProfileConfigurations, [NotNull] RdProperty<List<ConfigurationView>> allAttachConfigurations, [NotNull] RdProperty<List<TemplateView>> allTemplates, [NotNull] RdProperty<bool> isAttachPossible, [NotNull] RdProperty<JetBrains.Rider.Model.EditConfigurationsDialog> editConfigurationsDialog, [NotNull] RdProperty<JetBrains.Rider.Model.SnapshotsView> snapshotsView, [NotNull] RdList<OpenedSnapshot> openedSnapshots, [NotNull] RdProperty<string> openedSnapshotPath, [NotNull] RdSignal<string> closeSnapshotByPathRequest, [NotNull] RdProperty<bool> diskManagementTabIsEnabled, [NotNull] RdProperty<BeControl> diskManagementTab, [NotNull] RdSignal<bool> activateToolWindow) {
      // Each check names its parameter in the ArgumentNullException. The internal constructor
      // always passes freshly created objects, so these checks guard only against a future caller
      // passing null.
      if (diskManagementToolbar == null) throw new ArgumentNullException("diskManagementToolbar");
      if (canStartProfiling == null) throw new ArgumentNullException("canStartProfiling");
      if (disableProfiling == null) throw new ArgumentNullException("disableProfiling");
      if (activeSession == null) throw new ArgumentNullException("activeSession");
      if (profileRequestCall == null) throw new ArgumentNullException("profileRequestCall");
      if (unityProfileRequestCall == null) throw new ArgumentNullException("unityProfileRequestCall");
      if (attachRequestCall == null) throw new ArgumentNullException("attachRequestCall");
      if (updateProcessesListRequest == null) throw new ArgumentNullException("updateProcessesListRequest");
      if (osAndRuntime == null) throw new ArgumentNullException("osAndRuntime");
      if (coreLogOptions == null) throw new ArgumentNullException("coreLogOptions");
      if (activeProfileConfiguration == null) throw new ArgumentNullException("activeProfileConfiguration");
      if (activeAttachConfiguration == null) throw new ArgumentNullException("activeAttachConfiguration");
      if (allProfileConfigurations == null) throw new ArgumentNullException("allProfileConfigurations");
      if (allAttachConfigurations == null) throw new ArgumentNullException("allAttachConfigurations");
      if (allTemplates == null) throw new ArgumentNullException("allTemplates");
      if (isAttachPossible == null) throw new ArgumentNullException("isAttachPossible");
      if (editConfigurationsDialog == null) throw new ArgumentNullException("editConfigurationsDialog");
      if (snapshotsView == null) throw new ArgumentNullException("snapshotsView");
      if (openedSnapshots == null) throw new ArgumentNullException("openedSnapshots");
      if (openedSnapshotPath == null) throw new ArgumentNullException("openedSnapshotPath");
      if (closeSnapshotByPathRequest == null) throw new ArgumentNullException("closeSnapshotByPathRequest");
      if (diskManagementTabIsEnabled == null) throw new ArgumentNullException("diskManagementTabIsEnabled");
      if (diskManagementTab == null) throw new ArgumentNullException("diskManagementTab");
      if (activateToolWindow == null) throw new ArgumentNullException("activateToolWindow");
      _DiskManagementToolbar = diskManagementToolbar;
      _CanStartProfiling = canStartProfiling;
      _DisableProfiling = disableProfiling;
      _ActiveSession = activeSession;
      _ProfileRequestCall = profileRequestCall;
      _UnityProfileRequestCall = unityProfileRequestCall;
      _AttachRequestCall = attachRequestCall;
      _UpdateProcessesListRequest = updateProcessesListRequest;
      _OsAndRuntime = osAndRuntime;
      _CoreLogOptions = coreLogOptions;
      _ActiveProfileConfiguration = activeProfileConfiguration;
      _ActiveAttachConfiguration = activeAttachConfiguration;
      _AllProfileConfigurations = allProfileConfigurations;
      _AllAttachConfigurations = allAttachConfigurations;
      _AllTemplates = allTemplates;
      _IsAttachPossible = isAttachPossible;
      _EditConfigurationsDialog = editConfigurationsDialog;
      _SnapshotsView = snapshotsView;
      _OpenedSnapshots = openedSnapshots;
      _OpenedSnapshotPath = openedSnapshotPath;
      _CloseSnapshotByPathRequest = closeSnapshotByPathRequest;
      _DiskManagementTabIsEnabled = diskManagementTabIsEnabled;
      _DiskManagementTab = diskManagementTab;
      _ActivateToolWindow = activateToolWindow;
      // OptimizeNested is set on each of the seventeen RdProperty fields and on none of the calls,
      // the list or the two signals. A new property added by hand would need the same line to be
      // configured like the others.
      _DiskManagementToolbar.OptimizeNested = true;
      _CanStartProfiling.OptimizeNested = true;
      _DisableProfiling.OptimizeNested = true;
      _ActiveSession.OptimizeNested = true;
      _OsAndRuntime.OptimizeNested = true;
      _CoreLogOptions.OptimizeNested = true;
      _ActiveProfileConfiguration.OptimizeNested = true;
      _ActiveAttachConfiguration.OptimizeNested = true;
      _AllProfileConfigurations.OptimizeNested = true;
      _AllAttachConfigurations.OptimizeNested = true;
      _AllTemplates.OptimizeNested = true;
      _IsAttachPossible.OptimizeNested = true;
      _EditConfigurationsDialog.OptimizeNested = true;
      _SnapshotsView.OptimizeNested = true;
      _OpenedSnapshotPath.OptimizeNested = true;
      _DiskManagementTabIsEnabled.OptimizeNested = true;
      _DiskManagementTab.OptimizeNested = true;

      // The string keys are the children's names in the protocol, and the two sides pair the
      // children by them. They must match the member names of the frontend's model exactly, so
      // renaming a key here alone breaks the pairing for that child. The same names are used when
      // the model is printed.
      BindableChildren.Add(new KeyValuePair<string, object>("diskManagementToolbar", _DiskManagementToolbar));
      BindableChildren.Add(new KeyValuePair<string, object>("canStartProfiling", _CanStartProfiling));
      BindableChildren.Add(new KeyValuePair<string, object>("disableProfiling", _DisableProfiling));
      BindableChildren.Add(new KeyValuePair<string, object>("activeSession", _ActiveSession));
      BindableChildren.Add(new KeyValuePair<string, object>("profileRequestCall", _ProfileRequestCall));
      BindableChildren.Add(new KeyValuePair<string, object>("unityProfileRequestCall", _UnityProfileRequestCall));
      BindableChildren.Add(new KeyValuePair<string, object>("attachRequestCall", _AttachRequestCall));
      BindableChildren.Add(new KeyValuePair<string, object>("updateProcessesListRequest", _UpdateProcessesListRequest));
      BindableChildren.Add(new KeyValuePair<string, object>("osAndRuntime", _OsAndRuntime));
      BindableChildren.Add(new KeyValuePair<string, object>("coreLogOptions", _CoreLogOptions));
      BindableChildren.Add(new KeyValuePair<string, object>("activeProfileConfiguration", _ActiveProfileConfiguration));
      BindableChildren.Add(new KeyValuePair<string, object>("activeAttachConfiguration", _ActiveAttachConfiguration));
      BindableChildren.Add(new KeyValuePair<string, object>("allProfileConfigurations", _AllProfileConfigurations));
      BindableChildren.Add(new KeyValuePair<string, object>("allAttachConfigurations", _AllAttachConfigurations));
      BindableChildren.Add(new KeyValuePair<string, object>("allTemplates", _AllTemplates));
      BindableChildren.Add(new KeyValuePair<string, object>("isAttachPossible", _IsAttachPossible));
      BindableChildren.Add(new KeyValuePair<string, object>("editConfigurationsDialog", _EditConfigurationsDialog));
      BindableChildren.Add(new KeyValuePair<string, object>("snapshotsView", _SnapshotsView));
      BindableChildren.Add(new KeyValuePair<string, object>("openedSnapshots", _OpenedSnapshots));
      BindableChildren.Add(new KeyValuePair<string, object>("openedSnapshotPath", _OpenedSnapshotPath));
      BindableChildren.Add(new KeyValuePair<string, object>("closeSnapshotByPathRequest", _CloseSnapshotByPathRequest));
      BindableChildren.Add(new KeyValuePair<string, object>("diskManagementTabIsEnabled", _DiskManagementTabIsEnabled));
      BindableChildren.Add(new KeyValuePair<string, object>("diskManagementTab", _DiskManagementTab));
      BindableChildren.Add(new KeyValuePair<string, object>("activateToolWindow", _ActivateToolWindow));
    }
    /// <summary>
    /// The arguments are positional and must follow the private constructor's parameter order. Type
    /// checking catches only some slips: CanStartProfiling, DisableProfiling, IsAttachPossible and
    /// DiskManagementTabIsEnabled are all RdProperty&lt;bool&gt;, the two configuration ids share a
    /// type, and CoreLogOptions and OpenedSnapshotPath are both RdProperty&lt;string&gt;, so
    /// swapping any of these would still compile. The bool properties start at false through their
    /// third argument; the other properties get no initial value here.
    /// </summary>
    internal DotTraceHost() : this(
      new RdProperty<BeControl>(JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<DotTraceActiveSession>(ReadDotTraceActiveSessionNullable, WriteDotTraceActiveSessionNullable),
      new RdCall<DotTraceProfileRequest, JetBrains.Core.Unit>(JetBrains.Rider.Model.DotTraceProfileRequest.Read, JetBrains.Rider.Model.DotTraceProfileRequest.Write, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new RdCall<DotTraceUnityProfileRequest, JetBrains.Core.Unit>(JetBrains.Rider.Model.DotTraceUnityProfileRequest.Read, JetBrains.Rider.Model.DotTraceUnityProfileRequest.Write, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new RdCall<DotTraceAttachRequest, JetBrains.Core.Unit>(JetBrains.Rider.Model.DotTraceAttachRequest.Read, JetBrains.Rider.Model.DotTraceAttachRequest.Write, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new RdCall<JetBrains.Core.Unit, List<RdProfilingCore>>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid, ReadRdProfilingCoreList, WriteRdProfilingCoreList),
      new RdProperty<JetBrains.Rider.Model.OsAndRuntime>(ReadOsAndRuntimeNullable, WriteOsAndRuntimeNullable),
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdProperty<ConfigurationId>(ReadConfigurationIdNullable, WriteConfigurationIdNullable),
      new RdProperty<ConfigurationId>(ReadConfigurationIdNullable, WriteConfigurationIdNullable),
      new RdProperty<List<ConfigurationView>>(ReadConfigurationViewList, WriteConfigurationViewList),
      new RdProperty<List<ConfigurationView>>(ReadConfigurationViewList, WriteConfigurationViewList),
      new RdProperty<List<TemplateView>>(ReadTemplateViewList, WriteTemplateViewList),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<JetBrains.Rider.Model.EditConfigurationsDialog>(ReadEditConfigurationsDialogNullable, WriteEditConfigurationsDialogNullable),
      new RdProperty<JetBrains.Rider.Model.SnapshotsView>(ReadSnapshotsViewNullable, WriteSnapshotsViewNullable),
      new RdList<OpenedSnapshot>(JetBrains.Rider.Model.OpenedSnapshot.Read, JetBrains.Rider.Model.OpenedSnapshot.Write),
      new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdSignal<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<BeControl>(JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write),
      new RdSignal<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool)
    ) {}
    #endregion
    /// <summary>
    /// These serializer delegates are static, so they are initialised before the internal
    /// constructor reads them. NullableClass wraps a type's own Read or Write so that null can also
    /// be written and read back.
    /// </summary>
    public static CtxReadDelegate<DotTraceActiveSession> ReadDotTraceActiveSessionNullable = JetBrains.Rider.Model.DotTraceActiveSession.Read.NullableClass();
    public static CtxWriteDelegate<DotTraceActiveSession> WriteDotTraceActiveSessionNullable = JetBrains.Rider.Model.DotTraceActiveSession.Write.NullableClass();
    /// <summary>
    /// SerializersEx.List builds a list serializer from the element serializer, which is then
    /// applied to each item, e.g. every RdProfilingCore in the answer of
    /// UpdateProcessesListRequest.
    /// </summary>
    public static CtxReadDelegate<List<RdProfilingCore>> ReadRdProfilingCoreList = SerializersEx.List<RdProfilingCore>(JetBrains.Rider.Model.RdProfilingCore.Read);
    public static CtxWriteDelegate<List<RdProfilingCore>> WriteRdProfilingCoreList = SerializersEx.List<RdProfilingCore>(JetBrains.Rider.Model.RdProfilingCore.Write);
    public static CtxReadDelegate<OsAndRuntime> ReadOsAndRuntimeNullable = JetBrains.Rider.Model.OsAndRuntime.Read.NullableClass();
    public static CtxWriteDelegate<OsAndRuntime> WriteOsAndRuntimeNullable = JetBrains.Rider.Model.OsAndRuntime.Write.NullableClass();
    public static CtxReadDelegate<ConfigurationId> ReadConfigurationIdNullable = JetBrains.Rider.Model.ConfigurationId.Read.NullableClass();
    public static CtxWriteDelegate<ConfigurationId> WriteConfigurationIdNullable = JetBrains.Rider.Model.ConfigurationId.Write.NullableClass();
    public static CtxReadDelegate<List<ConfigurationView>> ReadConfigurationViewList = SerializersEx.List<ConfigurationView>(JetBrains.Rider.Model.ConfigurationView.Read);
    public static CtxWriteDelegate<List<ConfigurationView>> WriteConfigurationViewList = SerializersEx.List<ConfigurationView>(JetBrains.Rider.Model.ConfigurationView.Write);
    public static CtxReadDelegate<List<TemplateView>> ReadTemplateViewList = SerializersEx.List<TemplateView>(JetBrains.Rider.Model.TemplateView.Read);
    public static CtxWriteDelegate<List<TemplateView>> WriteTemplateViewList = SerializersEx.List<TemplateView>(JetBrains.Rider.Model.TemplateView.Write);
    public static CtxReadDelegate<EditConfigurationsDialog> ReadEditConfigurationsDialogNullable = JetBrains.Rider.Model.EditConfigurationsDialog.Read.NullableClass();
    public static CtxWriteDelegate<EditConfigurationsDialog> WriteEditConfigurationsDialogNullable = JetBrains.Rider.Model.EditConfigurationsDialog.Write.NullableClass();
    public static CtxReadDelegate<SnapshotsView> ReadSnapshotsViewNullable = JetBrains.Rider.Model.SnapshotsView.Read.NullableClass();
    public static CtxWriteDelegate<SnapshotsView> WriteSnapshotsViewNullable = JetBrains.Rider.Model.SnapshotsView.Write.NullableClass();
    /// <summary>
    /// The two sides compare this constant to tell whether both were generated from the same model
    /// description. Changing members here without regenerating the peer leaves the hash unchanged
    /// while the models differ.
    /// </summary>
    protected override long SerializationHash => 2863014871520734519L;

    /// <summary>
    /// The base class calls this delegate with the protocol's serializers, which routes
    /// registration to RegisterDeclaredTypesSerializers.
    /// </summary>
    protected override Action<ISerializers> Register => RegisterDeclaredTypesSerializers;

    /// <summary>
    /// Registers only DotTraceHost itself as a top-level type. The member types need nothing more
    /// here, because their Read and Write delegates are passed in directly when the entities are
    /// constructed.
    /// </summary>
    public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
    {
      // RegisterToplevelOnce makes repeated calls harmless: a second registration of the same type
      // has no further effect.
      serializers.RegisterToplevelOnce(typeof(DotTraceHost), RegisterDeclaredTypesSerializers);
    }
    /// <summary>Asks the frontend to show the dotTrace tool window.</summary>
    public void ActivateToolWindow(bool value) => _ActivateToolWindow.Fire(value);
    #region Printable

    /// <summary>
    /// Prints every child in the same order as BindableChildren, including activateToolWindow,
    /// which has no public getter. Each child goes on its own indented line between "DotTraceHost
    /// (" and ")".
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("DotTraceHost (");
      using (printer.IndentCookie()) {
        printer.Print("diskManagementToolbar = "); _DiskManagementToolbar.PrintEx(printer); printer.Println();
        printer.Print("canStartProfiling = "); _CanStartProfiling.PrintEx(printer); printer.Println();
        printer.Print("disableProfiling = "); _DisableProfiling.PrintEx(printer); printer.Println();
        printer.Print("activeSession = "); _ActiveSession.PrintEx(printer); printer.Println();
        printer.Print("profileRequestCall = "); _ProfileRequestCall.PrintEx(printer); printer.Println();
        printer.Print("unityProfileRequestCall = "); _UnityProfileRequestCall.PrintEx(printer); printer.Println();
        printer.Print("attachRequestCall = "); _AttachRequestCall.PrintEx(printer); printer.Println();
        printer.Print("updateProcessesListRequest = "); _UpdateProcessesListRequest.PrintEx(printer); printer.Println();
        printer.Print("osAndRuntime = "); _OsAndRuntime.PrintEx(printer); printer.Println();
        printer.Print("coreLogOptions = "); _CoreLogOptions.PrintEx(printer); printer.Println();
        printer.Print("activeProfileConfiguration = "); _ActiveProfileConfiguration.PrintEx(printer); printer.Println();
        printer.Print("activeAttachConfiguration = "); _ActiveAttachConfiguration.PrintEx(printer); printer.Println();
        printer.Print("allProfileConfigurations = "); _AllProfileConfigurations.PrintEx(printer); printer.Println();
        printer.Print("allAttachConfigurations = "); _AllAttachConfigurations.PrintEx(printer); printer.Println();
        printer.Print("allTemplates = "); _AllTemplates.PrintEx(printer); printer.Println();
        printer.Print("isAttachPossible = "); _IsAttachPossible.PrintEx(printer); printer.Println();
        printer.Print("editConfigurationsDialog = "); _EditConfigurationsDialog.PrintEx(printer); printer.Println();
        printer.Print("snapshotsView = "); _SnapshotsView.PrintEx(printer); printer.Println();
        printer.Print("openedSnapshots = "); _OpenedSnapshots.PrintEx(printer); printer.Println();
        printer.Print("openedSnapshotPath = "); _OpenedSnapshotPath.PrintEx(printer); printer.Println();
        printer.Print("closeSnapshotByPathRequest = "); _CloseSnapshotByPathRequest.PrintEx(printer); printer.Println();
        printer.Print("diskManagementTabIsEnabled = "); _DiskManagementTabIsEnabled.PrintEx(printer); printer.Println();
        printer.Print("diskManagementTab = "); _DiskManagementTab.PrintEx(printer); printer.Println();
        printer.Print("activateToolWindow = "); _ActivateToolWindow.PrintEx(printer); printer.Println();
      }
      // The closing parenthesis is printed without a line break, so an enclosing printer can
      // continue on the same line.
      printer.Print(")");
    }

    /// <summary>
    /// Builds the text through Print with a SingleLinePrettyPrinter, so ToString shows the same
    /// fields as Print and takes any member added there along.
    /// </summary>
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }

  /// <summary>
  /// The only place shown that creates a DotTraceHost, since its parameterless constructor is
  /// internal.
  /// </summary>
  public static class SolutionDotTraceHostEx
  {
    /// <summary>
    /// GetOrCreateExtension builds the model on the first call for a solution and returns that same
    /// instance on later calls. The name "dotTraceHost" is the key the frontend uses to find the
    /// extension, so it has to stay in step with the other side.
    /// </summary>
    public static DotTraceHost GetDotTraceHost(this JetBrains.Rider.Model.Solution solution) =>
      solution.GetOrCreateExtension("dotTraceHost", () => new DotTraceHost());
  }
}
