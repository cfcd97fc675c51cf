// The client's side of the Unity coverage service's model (006's VelriRoUnityServiceModel.Generated.cs is the service's
// side): what Rider receives from the service. Written in the generated models' style, the generator's output being absent.
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Serialization;

namespace JetBrains.velriRo.UnityService.RdModel.Client
{
  /// <summary>
  /// Client view of an rd extension model. It owns three signals, registers them as bindable
  /// children and binds them to a protocol, so Rider can subscribe to what the service reports.
  /// </summary>
  public class VelriRoUnityServiceModel : RdExtBase
  {
    /// <summary>
    /// A constant, not derived from the members below, that rd checks against the other side's
    /// model. Editing the signals here leaves it unchanged.
    /// </summary>
    protected override long SerializationHash => -2680149945812988442L;

    protected override Action<ISerializers> Register => RegisterDeclaredTypesSerializers;

    public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
    {
      // Registers only the model itself, once per serializers instance. AlertEventArgs needs no
      // registration because its Read and Write delegates are passed to the signal directly.
      serializers.RegisterToplevelOnce(typeof(VelriRoUnityServiceModel), RegisterDeclaredTypesSerializers);
    }

    [NotNull] private readonly RdSignal<string> _SnapshotDone;
    [NotNull] private readonly RdSignal<string> _LogDone;
    [NotNull] private readonly RdSignal<AlertEventArgs> _Alert;

    [NotNull] public Collections.Viewable.ISignal<string> SnapshotDone => _SnapshotDone;
    [NotNull] public Collections.Viewable.ISignal<string> LogDone => _LogDone;
    [NotNull] public Collections.Viewable.ISignal<AlertEventArgs> Alert => _Alert;

    /// <summary>
    /// The keys added to BindableChildren are the names the signals are identified and bound under,
    /// so they must equal the service's names.
    /// </summary>
    private VelriRoUnityServiceModel([NotNull] RdSignal<string> snapshotDone, [NotNull] RdSignal<string> logDone, [NotNull] RdSignal<AlertEventArgs> alert)
    {
      _SnapshotDone = snapshotDone;
      _LogDone = logDone;
      _Alert = alert;
      BindableChildren.Add(new KeyValuePair<string, object>("snapshotDone", _SnapshotDone));
      BindableChildren.Add(new KeyValuePair<string, object>("logDone", _LogDone));
      BindableChildren.Add(new KeyValuePair<string, object>("alert", _Alert));
    }

    private VelriRoUnityServiceModel() : this(
      new RdSignal<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdSignal<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdSignal<AlertEventArgs>(AlertEventArgs.Read, AlertEventArgs.Write)
    ) {}

    public VelriRoUnityServiceModel(Lifetime lifetime, IProtocol protocol) : this()
    {
      // Identify runs before Bind so that the model and its children already have ids, derived
      // from the root id mixed with the model's name, when binding attaches them to the protocol.
      Identify(protocol.Identities, RdId.Root.Mix("VelriRoUnityServiceModel"));
      Bind(lifetime, protocol, "VelriRoUnityServiceModel");
    }
  }

  public static class VelriRoUnityServiceModelPropertyEx
  {
    /// <summary>The model bound to the protocol is the property's value while the lifetime lasts.</summary>
    public static void Set(this IProperty<VelriRoUnityServiceModel> property, Lifetime lifetime, IProtocol protocol) =>
      property.SetValue(lifetime, new VelriRoUnityServiceModel(lifetime, protocol));
  }

  public sealed class AlertEventArgs : IPrintable
  {
    public AlertEventArgs([NotNull] string message, AlertEventSeverity severity)
    {
      // A null message throws here, so every AlertEventArgs has a message.
      Message = message ?? throw new ArgumentNullException(nameof(message));
      Severity = severity;
    }

    [NotNull] public string Message { get; }
    public AlertEventSeverity Severity { get; }

    /// <summary>
    /// Reads the message, then the severity as an int. The cast is unchecked: 1 gives Error, while
    /// 7 gives an unnamed AlertEventSeverity instead of an error.
    /// </summary>
    public static CtxReadDelegate<AlertEventArgs> Read = (ctx, reader) => new AlertEventArgs(reader.ReadString(), (AlertEventSeverity) reader.ReadInt());

    public static CtxWriteDelegate<AlertEventArgs> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Message);
      // The field order must match Read: message first, then severity.
      writer.Write((int) value.Severity);
    };

    public void Print(PrettyPrinter printer) => printer.Print($"AlertEventArgs (message = \"{Message}\", severity = {Severity})");
  }

  /// <summary>
  /// Sent as its int value (Warning 0, Error 1, Fatal 2), so reordering or inserting members
  /// changes what a received number means.
  /// </summary>
  public enum AlertEventSeverity
  {
    Warning,
    Error,
    Fatal
  }
}
