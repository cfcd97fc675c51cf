/*
 * Declares a protocol extension model that carries four signals: two with no payload (Unit), one
 * carrying an RdHotReloadRequest and one carrying an RdHotReloadMessage. The public constructor
 * chains to the parameterless one. That one builds each signal with its serializers and hands them
 * to the validating constructor, which stores them and registers them as bindable children. The
 * public constructor then assigns identities and binds the model to the protocol. Print and
 * ToString render the four signals for diagnostics.
 */
namespace JetBrains.Rider.Model.HotReloadAgentModel
{
  public class HotReloadAgentModel : JetBrains.Rd.Base.RdExtBase
  {
    /// <summary>
    /// Signals typed with Unit carry no data; only the fact that they fired crosses the protocol.
    /// </summary>
    [JetBrains.Annotations.NotNull] private readonly JetBrains.Rd.Impl.RdSignal<JetBrains.Core.Unit> _Initialize;
    [JetBrains.Annotations.NotNull] private readonly JetBrains.Rd.Impl.RdSignal<JetBrains.Core.Unit> _Shutdown;
    [JetBrains.Annotations.NotNull] private readonly JetBrains.Rd.Impl.RdSignal<RdHotReloadRequest> _Reload;
    [JetBrains.Annotations.NotNull] private readonly JetBrains.Rd.Impl.RdSignal<RdHotReloadMessage> _Message;
    
    [JetBrains.Annotations.NotNull] public JetBrains.Collections.Viewable.ISignal<JetBrains.Core.Unit> Initialize => _Initialize;
    
    [JetBrains.Annotations.NotNull] public JetBrains.Collections.Viewable.ISignal<JetBrains.Core.Unit> Shutdown => _Shutdown;
    
    [JetBrains.Annotations.NotNull] public JetBrains.Collections.Viewable.ISignal<RdHotReloadRequest> Reload => _Reload;
    
    [JetBrains.Annotations.NotNull] public JetBrains.Collections.Viewable.ISignal<RdHotReloadMessage> Message => _Message;
    
    /// <summary>
    /// Any null signal throws ArgumentNullException before any field is set, so a constructed model
    /// always holds all four signals.
    /// </summary>
    private HotReloadAgentModel([JetBrains.Annotations.NotNull] JetBrains.Rd.Impl.RdSignal<JetBrains.Core.Unit> initialize, [JetBrains.Annotations.NotNull] JetBrains.Rd.Impl.RdSignal<JetBrains.Core.Unit> shutdown, [JetBrains.Annotations.NotNull] JetBrains.Rd.Impl.RdSignal<RdHotReloadRequest> reload, [JetBrains.Annotations.NotNull] JetBrains.Rd.Impl.RdSignal<RdHotReloadMessage> message) : base()
    {
      if (initialize == null) throw new System.ArgumentNullException("initialize");
      if (shutdown == null) throw new System.ArgumentNullException("shutdown");
      if (reload == null) throw new System.ArgumentNullException("reload");
      if (message == null) throw new System.ArgumentNullException("message");
      _Initialize = initialize;
      _Shutdown = shutdown;
      _Reload = reload;
      _Message = message;
      // Each signal is added under a string key so that binding the model also reaches it under
      // that name; the keys match the names Print writes.
      BindableChildren.Add(new System.Collections.Generic.KeyValuePair<string, object>("initialize", _Initialize));
      BindableChildren.Add(new System.Collections.Generic.KeyValuePair<string, object>("shutdown", _Shutdown));
      BindableChildren.Add(new System.Collections.Generic.KeyValuePair<string, object>("reload", _Reload));
      BindableChildren.Add(new System.Collections.Generic.KeyValuePair<string, object>("message", _Message));
    }
    /// <summary>
    /// Unit signals use the void read and write serializers, while the request and message signals
    /// use the static Read and Write delegates of their payload types.
    /// </summary>
    private HotReloadAgentModel() : this(
      new JetBrains.Rd.Impl.RdSignal<JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new JetBrains.Rd.Impl.RdSignal<JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new JetBrains.Rd.Impl.RdSignal<RdHotReloadRequest>(RdHotReloadRequest.Read, RdHotReloadRequest.Write),
      new JetBrains.Rd.Impl.RdSignal<RdHotReloadMessage>(RdHotReloadMessage.Read, RdHotReloadMessage.Write)
    )
    {}
    protected override long SerializationHash => 8000239521694808258L;
    
    /// <summary>
    /// Registering through RegisterToplevelOnce means repeated registration for this model type
    /// runs only once per serializers instance.
    /// </summary>
    protected override System.Action<JetBrains.Rd.ISerializers> Register => RegisterDeclaredTypesSerializers;
    
    public static void RegisterDeclaredTypesSerializers(JetBrains.Rd.ISerializers serializers)
    {
      // types
      serializers.RegisterToplevelOnce(typeof(HotReloadAgentModel), RegisterDeclaredTypesSerializers);
    }
    
    /// <summary>
    /// Identify runs before Bind, so the model and its children get ids derived from the root id
    /// mixed with "HotReloadAgentModel" before being attached under the same name for the given
    /// lifetime.
    /// </summary>
    public HotReloadAgentModel(JetBrains.Lifetimes.Lifetime lifetime, JetBrains.Rd.IProtocol protocol) : this()
    {
      Identify(protocol.Identities, JetBrains.Rd.RdId.Root.Mix("HotReloadAgentModel"));
      Bind(lifetime, protocol, "HotReloadAgentModel");
    }
    
    /// <summary>
    /// Writes a header line, then each signal on its own indented line, then a closing parenthesis.
    /// </summary>
    public override void Print(JetBrains.Rd.Util.PrettyPrinter printer)
    {
      printer.Println("HotReloadAgentModel (");
      using (JetBrains.Rd.Util.PrettyPrinter.PrettyPrinterIndentCookie _1 = printer.IndentCookie())
      {
        printer.Print("initialize = "); JetBrains.Rd.Base.PrintableEx.PrintEx(_Initialize, printer); printer.Println();
        printer.Print("shutdown = "); JetBrains.Rd.Base.PrintableEx.PrintEx(_Shutdown, printer); printer.Println();
        printer.Print("reload = "); JetBrains.Rd.Base.PrintableEx.PrintEx(_Reload, printer); printer.Println();
        printer.Print("message = "); JetBrains.Rd.Base.PrintableEx.PrintEx(_Message, printer); printer.Println();
      }
      printer.Print(")");
    }
    
    /// <summary>
    /// Reuses Print with a single-line printer, so the nested layout collapses into one string.
    /// </summary>
    public override string ToString()
    {
      var printer = new JetBrains.Rd.Util.SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }
}
