/*
 * Declares the protocol model that the IDE's tests use to drive a headless designer. It is a
 * `TestWinFormsDesignModel` extension holding three signals, whose payloads are an event to
 * handle, a toolbox item and an image resource. `GetTestWinFormsDesignModel` gets or creates the
 * extension on a `DesignerModel` under a fixed key. Each signal is built with its payload's static
 * `Read`/`Write` delegates, so the payload classes must write and read their fields in the same
 * order. The payloads are immutable, with field-by-field equality, hashing and printing, and their
 * types match the signals that `TestEventsHandler` subscribes to.
 */
namespace JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model {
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
  using JetBrains.Rd.Util;
  using JetBrains.Serialization;
  /// <summary>
  /// <p>The IDE's tests drive a designer in headless mode: generate an event handler, add a control, set a project resource.</p>
  /// </summary>
  public class TestWinFormsDesignModel : RdExtBase {
    /// <summary>
    /// Signals are kept as `RdSignal` privately but exposed only as `ISignal`, so users can fire
    /// and advise them without reaching the Rd-specific type.
    /// </summary>
    [NotNull] private readonly RdSignal<TestEventHandler> _ForceGenerateEventHandler;
    [NotNull] private readonly RdSignal<ToolboxItem> _ForceAddElementToSurface;
    [NotNull] private readonly RdSignal<TestGlobalResource> _ForceGenerateGlobalResource;
    [NotNull] public ISignal<TestEventHandler> ForceGenerateEventHandler { get { return _ForceGenerateEventHandler; }}
    [NotNull] public ISignal<ToolboxItem> ForceAddElementToSurface { get { return _ForceAddElementToSurface; }}
    [NotNull] public ISignal<TestGlobalResource> ForceGenerateGlobalResource { get { return _ForceGenerateGlobalResource; }}
    
    #region Constructors
    
    /// <summary>
    /// Rejects any null signal, then lists each one in `BindableChildren` under its camel-case name
    /// so the base class can bind it. These are the same names `Print` writes.
    /// </summary>
    private TestWinFormsDesignModel([NotNull] RdSignal<TestEventHandler> forceGenerateEventHandler, [NotNull] RdSignal<ToolboxItem> forceAddElementToSurface, [NotNull] RdSignal<TestGlobalResource> forceGenerateGlobalResource) {
      if (forceGenerateEventHandler == null) throw new ArgumentNullException("forceGenerateEventHandler");
      if (forceAddElementToSurface == null) throw new ArgumentNullException("forceAddElementToSurface");
      if (forceGenerateGlobalResource == null) throw new ArgumentNullException("forceGenerateGlobalResource");
      _ForceGenerateEventHandler = forceGenerateEventHandler;
      _ForceAddElementToSurface = forceAddElementToSurface;
      _ForceGenerateGlobalResource = forceGenerateGlobalResource;
      
      BindableChildren.Add(new KeyValuePair<string, object>("forceGenerateEventHandler", _ForceGenerateEventHandler));
      BindableChildren.Add(new KeyValuePair<string, object>("forceAddElementToSurface", _ForceAddElementToSurface));
      BindableChildren.Add(new KeyValuePair<string, object>("forceGenerateGlobalResource", _ForceGenerateGlobalResource));
    }
    /// <summary>
    /// The only way this file creates the model: each signal gets the static `Read` and `Write`
    /// delegates of its payload type, so serialization is fixed per signal.
    /// </summary>
    internal TestWinFormsDesignModel() : this(
      new RdSignal<TestEventHandler>(TestEventHandler.Read, TestEventHandler.Write),
      new RdSignal<ToolboxItem>(ToolboxItem.Read, ToolboxItem.Write),
      new RdSignal<TestGlobalResource>(TestGlobalResource.Read, TestGlobalResource.Write)
    ) {}
    #endregion
    #region Factory
    protected override long SerializationHash {get { return -8412560026927977909L; } }
    
    #endregion
    #region Registration
    /// <summary>
    /// Registration adds only this top-level type, once per serializer set. The payload types are
    /// not registered here because their delegates go straight into the signal constructors.
    /// </summary>
    protected override Action<ISerializers> Register { get { return RegisterDeclaredTypesSerializers; }}
    
    public static void RegisterDeclaredTypesSerializers( ISerializers serializers) {
      
      serializers.RegisterToplevelOnce( typeof(TestWinFormsDesignModel), RegisterDeclaredTypesSerializers);
    }
    #endregion
    #region Printable
    
    /// <summary>
    /// Writes a multi-line form, one indented `name = value` line per signal, each value printed
    /// with `PrintEx`.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("TestWinFormsDesignModel (");
      using (printer.IndentCookie()) {
        printer.Print("forceGenerateEventHandler = "); _ForceGenerateEventHandler.PrintEx(printer); printer.Println();
        printer.Print("forceAddElementToSurface = "); _ForceAddElementToSurface.PrintEx(printer); printer.Println();
        printer.Print("forceGenerateGlobalResource = "); _ForceGenerateGlobalResource.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    /// <summary>
    /// Goes through the same `Print` with a single-line printer, so `ToString` shows the same
    /// fields in one line.
    /// </summary>
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }
  public static class TestWinFormsDesignModelEx
   {
    /// <summary>
    /// The extension is stored under the key "testWinFormsDesignModel". The lambda builds a fresh
    /// model with the internal constructor when one is needed.
    /// </summary>
    public static TestWinFormsDesignModel GetTestWinFormsDesignModel(this DesignerModel obj)
    {
      return obj.GetOrCreateExtension("testWinFormsDesignModel", () => new TestWinFormsDesignModel());
    }
  }
  
  
  #region Aux Entities
  /// <summary>
  /// <p>The event of a component of the form to generate a handler for.</p>
  /// </summary>
  public sealed class TestEventHandler : IPrintable, IEquatable<TestEventHandler> {
    /// <summary>
    /// Setters are private and used only by the constructor, so a request does not change after it
    /// is built. That keeps its hash code stable in hashed collections.
    /// </summary>
    [NotNull] public String ComponentName {get; private set;}
    [NotNull] public String EventName {get; private set;}
    
    /// <summary>
    /// Null names throw `ArgumentNullException`; empty strings are accepted unchanged.
    /// </summary>
    public TestEventHandler([NotNull] String componentName, [NotNull] String eventName) {
      if (componentName == null) throw new ArgumentNullException("componentName");
      if (eventName == null) throw new ArgumentNullException("eventName");
      ComponentName = componentName;
      EventName = eventName;
    }
    /// <summary>
    /// Lets callers unpack a request as `var (component, evt) = request;`.
    /// </summary>
    public void Deconstruct([NotNull] out String componentName, [NotNull] out String eventName) {
      componentName = ComponentName;
      eventName = EventName;
    }
    
    /// <summary>
    /// Reads the component name first and then the event name, the order `Write` uses. Swapping
    /// either side would exchange the two fields on the receiving end.
    /// </summary>
    public static CtxReadDelegate<TestEventHandler> Read = (ctx, reader) => {
      var componentName = reader.ReadString();
      var eventName = reader.ReadString();
      return new TestEventHandler(componentName, eventName);
    };
    public static CtxWriteDelegate<TestEventHandler> Write = (ctx, writer, value) => {
      writer.Write(value.ComponentName);
      writer.Write(value.EventName);
    };
    
    #region Equals
    
    /// <summary>
    /// Takes the `object` overload to the typed one only when the runtime types are identical. A
    /// null or foreign object gives false.
    /// </summary>
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((TestEventHandler) obj);
    }
    
    /// <summary>
    /// Compares both strings with static `Equals`, so two requests are equal when their names are
    /// equal as values, not as references.
    /// </summary>
    public bool Equals(TestEventHandler other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(ComponentName, other.ComponentName) && Equals(EventName, other.EventName);
    }
    #endregion
    #region Hash code
    
    /// <summary>
    /// Folds the fields with multiplier 31 in an unchecked block, so overflow wraps instead of
    /// throwing. For example, field hashes 2 and 3 give 0*31+2 = 2, then 2*31+3 = 65.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + ComponentName.GetHashCode();
        __r = __r * 31 + EventName.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    /// <summary>
    /// Same layout as the model's `Print`: the type name, indented fields, then a closing
    /// parenthesis.
    /// </summary>
    public void Print(PrettyPrinter printer) {
      printer.Println("TestEventHandler (");
      using (printer.IndentCookie()) {
        printer.Print("componentName = "); ComponentName.PrintEx(printer); printer.Println();
        printer.Print("eventName = "); EventName.PrintEx(printer); printer.Println();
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
  /// <p>An image to add to a project .resx file and to set as an Image property of a component.</p>
  /// </summary>
  public sealed class TestGlobalResource : IPrintable, IEquatable<TestGlobalResource> {
    /// <summary>
    /// All five fields are set once in the constructor. `ImagePath` is a `FilePath`; the others are
    /// plain strings.
    /// </summary>
    [NotNull] public String ComponentName {get; private set;}
    [NotNull] public String PropertyName {get; private set;}
    [NotNull] public String ResourceTypeName {get; private set;}
    [NotNull] public String ResourceName {get; private set;}
    [NotNull] public FilePath ImagePath {get; private set;}
    
    /// <summary>
    /// Each of the five arguments is checked for null before any is stored, so a failed
    /// construction leaves no partly built object.
    /// </summary>
    public TestGlobalResource([NotNull] String componentName, [NotNull] String propertyName, [NotNull] String resourceTypeName, [NotNull] String resourceName, [NotNull] FilePath imagePath) {
      if (componentName == null) throw new ArgumentNullException("componentName");
      if (propertyName == null) throw new ArgumentNullException("propertyName");
      if (resourceTypeName == null) throw new ArgumentNullException("resourceTypeName");
      if (resourceName == null) throw new ArgumentNullException("resourceName");
      if (imagePath == null) throw new ArgumentNullException("imagePath");
      ComponentName = componentName;
      PropertyName = propertyName;
      ResourceTypeName = resourceTypeName;
      ResourceName = resourceName;
      ImagePath = imagePath;
    }
    /// <summary>
    /// Unpacks the five fields in constructor order.
    /// </summary>
    public void Deconstruct([NotNull] out String componentName, [NotNull] out String propertyName, [NotNull] out String resourceTypeName, [NotNull] out String resourceName, [NotNull] out FilePath imagePath) {
      componentName = ComponentName;
      propertyName = PropertyName;
      resourceTypeName = ResourceTypeName;
      resourceName = ResourceName;
      imagePath = ImagePath;
    }
    
    /// <summary>
    /// Reads four strings and then the `FilePath` through its own `Read` with the same context.
    /// This order must stay in step with `Write` below.
    /// </summary>
    public static CtxReadDelegate<TestGlobalResource> Read = (ctx, reader) => {
      var componentName = reader.ReadString();
      var propertyName = reader.ReadString();
      var resourceTypeName = reader.ReadString();
      var resourceName = reader.ReadString();
      var imagePath = FilePath.Read(ctx, reader);
      return new TestGlobalResource(componentName, propertyName, resourceTypeName, resourceName, imagePath);
    };
    /// <summary>
    /// Writes the fields in the order `Read` expects, with `ImagePath` last and written by
    /// `FilePath.Write`.
    /// </summary>
    public static CtxWriteDelegate<TestGlobalResource> Write = (ctx, writer, value) => {
      writer.Write(value.ComponentName);
      writer.Write(value.PropertyName);
      writer.Write(value.ResourceTypeName);
      writer.Write(value.ResourceName);
      FilePath.Write(ctx, writer, value.ImagePath);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((TestGlobalResource) obj);
    }
    
    /// <summary>
    /// All five fields must match. `ImagePath` is compared by the `FilePath` type's own `Equals`.
    /// </summary>
    public bool Equals(TestGlobalResource other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(ComponentName, other.ComponentName) && Equals(PropertyName, other.PropertyName) && Equals(ResourceTypeName, other.ResourceTypeName) && Equals(ResourceName, other.ResourceName) && Equals(ImagePath, other.ImagePath);
    }
    #endregion
    #region Hash code
    
    /// <summary>
    /// Same 31-multiplier fold over five fields. For example, field hashes 1, 2, 3, 4, 5 give 1,
    /// 33, 1026, 31810 and finally 986115.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + ComponentName.GetHashCode();
        __r = __r * 31 + PropertyName.GetHashCode();
        __r = __r * 31 + ResourceTypeName.GetHashCode();
        __r = __r * 31 + ResourceName.GetHashCode();
        __r = __r * 31 + ImagePath.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    /// <summary>
    /// Prints all five fields, with the image path written by its own `PrintEx`.
    /// </summary>
    public void Print(PrettyPrinter printer) {
      printer.Println("TestGlobalResource (");
      using (printer.IndentCookie()) {
        printer.Print("componentName = "); ComponentName.PrintEx(printer); printer.Println();
        printer.Print("propertyName = "); PropertyName.PrintEx(printer); printer.Println();
        printer.Print("resourceTypeName = "); ResourceTypeName.PrintEx(printer); printer.Println();
        printer.Print("resourceName = "); ResourceName.PrintEx(printer); printer.Println();
        printer.Print("imagePath = "); ImagePath.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    /// <summary>
    /// The single-line form of `Print`, used for `ToString`.
    /// </summary>
    public override string ToString() {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    #endregion
  }
  
  
  #endregion
}
