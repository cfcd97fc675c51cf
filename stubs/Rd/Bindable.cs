// Stand-in for Rd's bindable entities (JetBrains.Rd.Base): a model identifies its children by their names under its
// own id, binds them under itself to the protocol, and entities that talk over the wire subscribe to it by id.
using System;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd.Util;
using JetBrains.Serialization;

namespace JetBrains.Rd.Base
{
  public interface IPrintable
  {
    void Print(PrettyPrinter printer);
  }

  public interface IRdBindable : IPrintable
  {
    RdId RdId { get; set; }
    void Identify(Identities identities, RdId id);
    void Bind(Lifetime lifetime, IRdDynamic parent, string name);
  }

  public abstract class RdBindableBase : IRdBindable, IRdDynamic
  {
    private IRdDynamic myParent;
    private Identities myIdentities;
    private Lifetime myBindLifetime;
    private readonly Dictionary<string, object> myExtensions = new Dictionary<string, object>();

    protected List<KeyValuePair<string, object>> BindableChildren { get; } = new List<KeyValuePair<string, object>>();
    internal IEnumerable<KeyValuePair<string, object>> Children => BindableChildren;

    public RdId RdId { get; set; }

    /// <summary>The path of names from the model bound to the protocol down to this entity.</summary>
    public string Location { get; private set; } = "<unbound>";

    public IProtocol Proto => myParent?.Proto;
    public SerializationCtx SerializationContext => myParent.SerializationContext;

    public void Identify(Identities identities, RdId id)
    {
      RdId = id;
      myIdentities = identities;
      foreach (var child in BindableChildren)
        (child.Value as IRdBindable)?.Identify(identities, identities.Mix(id, child.Key));
    }

    public void Bind(Lifetime lifetime, IRdDynamic parent, string name)
    {
      myParent = parent;
      myBindLifetime = lifetime;
      Location = parent is RdBindableBase bindable ? bindable.Location + "." + name : name;
      lifetime.OnTermination(() => myParent = null);
      Init(lifetime);
    }

    protected virtual void Init(Lifetime lifetime)
    {
      foreach (var child in BindableChildren)
        (child.Value as IRdBindable)?.Bind(lifetime, this, child.Key);
    }

    /// <summary>A model of its own under this entity, made once by name; both sides give it the same id.</summary>
    public T GetOrCreateExtension<T>(string name, Func<T> create) where T : class
    {
      lock (myExtensions)
      {
        if (myExtensions.TryGetValue(name, out var existing)) return (T) existing;
        var extension = create();
        myExtensions[name] = extension;
        BindableChildren.Add(new KeyValuePair<string, object>(name, extension));
        var identities = myIdentities ?? Proto?.Identities;
        if (extension is IRdBindable bindable && identities != null)
        {
          bindable.Identify(identities, identities.Mix(RdId, name));
          if (Proto != null) bindable.Bind(myBindLifetime, this, name);
        }
        return extension;
      }
    }

    public virtual void Print(PrettyPrinter printer) => printer.Print($"{GetType().Name} `{Location}` ({RdId})");

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }

  /// <summary>A model of its own (an extension), registering its serializers with the protocol it is bound to; it is
  /// connected while its wire is (a wire within the process always is).</summary>
  public abstract class RdExtBase : RdBindableBase
  {
    protected abstract long SerializationHash { get; }
    protected abstract Action<ISerializers> Register { get; }

    public ViewableProperty<bool> Connected { get; } = new ViewableProperty<bool>(false);

    /// <summary>Whether the model is bound and its wire connected, so that the other side gets what it sends.</summary>
    public ViewableProperty<bool> IsBoundProperty { get; } = new ViewableProperty<bool>(false);
    public bool IsBound => IsBoundProperty.Value;

    protected override void Init(Lifetime lifetime)
    {
      Proto.Serializers.RegisterToplevelOnce(GetType(), Register);
      base.Init(lifetime);
      // told on the protocol's scheduler, after what runs there now (a client binding the model and advising this)
      var scheduler = Proto.Scheduler;
      Connected.Advise(lifetime, connected => scheduler.Queue(() => IsBoundProperty.Value = connected && lifetime.IsAlive));
      lifetime.OnTermination(() => IsBoundProperty.Value = false);
      if (Proto.Wire is Impl.SocketWire.Base wire) wire.Connected.Advise(lifetime, connected => Connected.Value = connected);
      else Connected.Value = true;
    }
  }

  /// <summary>An entity that sends and receives messages under its id.</summary>
  public abstract class RdReactiveBase : RdBindableBase, IRdWireable
  {
    public IScheduler WireScheduler => Proto?.Scheduler;

    /// <summary>May be used from any thread: the stand-in never checks threads, so this changes nothing.</summary>
    public bool Async { get; set; }

    protected override void Init(Lifetime lifetime)
    {
      base.Init(lifetime);
      Proto.Wire.Advise(lifetime, this);
    }

    public abstract void OnWireReceived(UnsafeReader reader);
  }

  public static class RdPropertyValueEx
  {
    public static void Set<T>(this IViewableProperty<T> property, T value) => property.Value = value;
    public static void SetValue<T>(this IViewableProperty<T> property, T value) => property.Value = value;
  }

  public static class RdBindableEx
  {
    public static T WithId<T>(this T bindable, RdId id) where T : IRdBindable
    {
      bindable.RdId = id;
      return bindable;
    }
  }

  public static class PrintableEx
  {
    public static string PrintToString<T>(this T value)
    {
      var printer = new SingleLinePrettyPrinter();
      value.PrintEx(printer);
      return printer.ToString();
    }

    public static void PrintEx<T>(this T value, PrettyPrinter printer)
    {
      switch (value)
      {
        case null:
          printer.Print("<null>");
          break;
        case IPrintable printable:
          printable.Print(printer);
          break;
        case string text:
          printer.Print("\"" + text + "\"");
          break;
        case System.Collections.IEnumerable items:
          printer.Print("[");
          var first = true;
          foreach (var item in items)
          {
            if (!first) printer.Print(", ");
            first = false;
            item.PrintEx(printer);
          }
          printer.Print("]");
          break;
        default:
          printer.Print(value.ToString());
          break;
      }
    }
  }
}
