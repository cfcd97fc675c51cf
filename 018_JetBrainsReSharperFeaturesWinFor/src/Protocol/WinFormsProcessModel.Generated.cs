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
  /// <p>The Windows Forms designer process's side of the model the IDE binds: the IDE hands over the project's environment
  /// and the designers it opens, and asks the process to exit; the process says it is ready, which assemblies the forms
  /// now reference and which project resources they add.</p>
  /// </summary>
  public class WinFormsProcessModel : RdExtBase {
    [NotNull] private readonly RdProperty<WinFormsDesignerEnvironmentModel> _Environment;
    [NotNull] private readonly RdMap<int, DesignerModel> _ActiveDesigners;
    /// <summary>
    /// A Unit signal carries no payload; only the fact that it fired is delivered.
    /// </summary>
    [NotNull] private readonly RdSignal<JetBrains.Core.Unit> _ExitProcess;
    [NotNull] private readonly RdSignal<JetBrains.Core.Unit> _ProcessInitialized;
    [NotNull] private readonly RdSignal<FilePath> _ReferenceAssembly;
    [NotNull] private readonly RdSignal<ProjectResourceItem> _AddProjectResourceItem;
    /// <summary>
    /// Callers see only the viewable and signal interfaces, while the concrete Rd members stay
    /// private to the model.
    /// </summary>
    [NotNull] public IViewableProperty<WinFormsDesignerEnvironmentModel> Environment { get { return _Environment; }}
    [NotNull] public IViewableMap<int, DesignerModel> ActiveDesigners { get { return _ActiveDesigners; }}
    [NotNull] public ISignal<JetBrains.Core.Unit> ExitProcess { get { return _ExitProcess; }}
    [NotNull] public ISignal<JetBrains.Core.Unit> ProcessInitialized { get { return _ProcessInitialized; }}
    [NotNull] public ISignal<FilePath> ReferenceAssembly { get { return _ReferenceAssembly; }}
    [NotNull] public ISignal<ProjectResourceItem> AddProjectResourceItem { get { return _AddProjectResourceItem; }}
    
    #region Constructors
    
    /// <summary>
    /// Every member is required. A null argument throws before anything is stored or registered as
    /// a child.
    /// </summary>
    private WinFormsProcessModel([NotNull] RdProperty<WinFormsDesignerEnvironmentModel> environment, [NotNull] RdMap<int, DesignerModel> activeDesigners, [NotNull] RdSignal<JetBrains.Core.Unit> exitProcess, [NotNull] RdSignal<JetBrains.Core.Unit> processInitialized, [NotNull] RdSignal<FilePath> referenceAssembly, [NotNull] RdSignal<ProjectResourceItem> addProjectResourceItem) {
      if (environment == null) throw new ArgumentNullException("environment");
      if (activeDesigners == null) throw new ArgumentNullException("activeDesigners");
      if (exitProcess == null) throw new ArgumentNullException("exitProcess");
      if (processInitialized == null) throw new ArgumentNullException("processInitialized");
      if (referenceAssembly == null) throw new ArgumentNullException("referenceAssembly");
      if (addProjectResourceItem == null) throw new ArgumentNullException("addProjectResourceItem");
      _Environment = environment;
      _ActiveDesigners = activeDesigners;
      _ExitProcess = exitProcess;
      _ProcessInitialized = processInitialized;
      _ReferenceAssembly = referenceAssembly;
      _AddProjectResourceItem = addProjectResourceItem;
      // The environment holds plain data, and this is the only member of the model marked this
      // way. The map and the signals are left unmarked.
      _Environment.OptimizeNested = true;
      
      // Each child is registered under a name, and both ends have to use the same name for the
      // same member. Renaming an entry on one side only stops it from matching its counterpart.
      BindableChildren.Add(new KeyValuePair<string, object>("environment", _Environment));
      BindableChildren.Add(new KeyValuePair<string, object>("activeDesigners", _ActiveDesigners));
      BindableChildren.Add(new KeyValuePair<string, object>("exitProcess", _ExitProcess));
      BindableChildren.Add(new KeyValuePair<string, object>("processInitialized", _ProcessInitialized));
      BindableChildren.Add(new KeyValuePair<string, object>("referenceAssembly", _ReferenceAssembly));
      BindableChildren.Add(new KeyValuePair<string, object>("addProjectResourceItem", _AddProjectResourceItem));
    }
    /// <summary>
    /// Every reactive member starts empty, each with the serializers for its value type. The keys
    /// of ActiveDesigners go on the wire as ints.
    /// </summary>
    private WinFormsProcessModel() : this(
      new RdProperty<WinFormsDesignerEnvironmentModel>(WinFormsDesignerEnvironmentModel.Read, WinFormsDesignerEnvironmentModel.Write),
      new RdMap<int, DesignerModel>(JetBrains.Rd.Impl.Serializers.ReadInt, JetBrains.Rd.Impl.Serializers.WriteInt, DesignerModel.Read, DesignerModel.Write),
      new RdSignal<JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new RdSignal<JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid),
      new RdSignal<FilePath>(FilePath.Read, FilePath.Write),
      new RdSignal<ProjectResourceItem>(ProjectResourceItem.Read, ProjectResourceItem.Write)
    ) {}
    #endregion
    #region Factory
    /// <summary>
    /// Both ends of the protocol compare this value to check that they describe the same model. It
    /// has to change on both sides together with any change to the members or to their order on the
    /// wire.
    /// </summary>
    protected override long SerializationHash {get { return -2252012612575636012L; } }
    
    #endregion
    #region Registration
    protected override Action<ISerializers> Register { get { return RegisterDeclaredTypesSerializers; }}
    
    public static void RegisterDeclaredTypesSerializers( ISerializers serializers) {
      
      // Registration is keyed by the model's type and happens once, so this can run each time the
      // model is created.
      serializers.RegisterToplevelOnce( typeof(WinFormsProcessModel), RegisterDeclaredTypesSerializers);
    }
    #endregion
    #region Primary Constructor
    public WinFormsProcessModel(Lifetime lifetime, IProtocol protocol) : this() {
      // Both ends derive the root id by mixing this same string into RdId.Root, so the name must
      // stay identical on both sides. Identify has to run before Bind, which needs the ids in
      // place.
      Identify(protocol.Identities, RdId.Root.Mix("WinFormsProcessModel"));
      
      Bind(lifetime, protocol, "WinFormsProcessModel");
    }
    
    #endregion
    #region Printable
    
    /// <summary>
    /// Print writes one member per line under an indent. ToString reuses it with a single-line
    /// printer.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("WinFormsProcessModel (");
      using (printer.IndentCookie()) {
        printer.Print("environment = "); _Environment.PrintEx(printer); printer.Println();
        printer.Print("activeDesigners = "); _ActiveDesigners.PrintEx(printer); printer.Println();
        printer.Print("exitProcess = "); _ExitProcess.PrintEx(printer); printer.Println();
        printer.Print("processInitialized = "); _ProcessInitialized.PrintEx(printer); printer.Println();
        printer.Print("referenceAssembly = "); _ReferenceAssembly.PrintEx(printer); printer.Println();
        printer.Print("addProjectResourceItem = "); _AddProjectResourceItem.PrintEx(printer); printer.Println();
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
  /// <p>The project of the forms: its output assemblies, its folder and its global (project) resources.</p>
  /// </summary>
  public sealed class WinFormsDesignerEnvironmentModel : IPrintable, IEquatable<WinFormsDesignerEnvironmentModel> {
    /// <summary>
    /// The constructor stores the given lists, not copies. Changing a list afterwards changes
    /// Equals and GetHashCode of this object.
    /// </summary>
    [NotNull] public List<FilePath> AssembliesPaths {get; private set;}
    [NotNull] public FilePath ProjectFolderPath {get; private set;}
    [NotNull] public List<ProjectResource> ProjectResources {get; private set;}
    
    public WinFormsDesignerEnvironmentModel([NotNull] List<FilePath> assembliesPaths, [NotNull] FilePath projectFolderPath, [NotNull] List<ProjectResource> projectResources) {
      if (assembliesPaths == null) throw new ArgumentNullException("assembliesPaths");
      if (projectFolderPath == null) throw new ArgumentNullException("projectFolderPath");
      if (projectResources == null) throw new ArgumentNullException("projectResources");
      AssembliesPaths = assembliesPaths;
      ProjectFolderPath = projectFolderPath;
      ProjectResources = projectResources;
    }
    public void Deconstruct([NotNull] out List<FilePath> assembliesPaths, [NotNull] out FilePath projectFolderPath, [NotNull] out List<ProjectResource> projectResources) {
      assembliesPaths = AssembliesPaths;
      projectFolderPath = ProjectFolderPath;
      projectResources = ProjectResources;
    }
    
    public static CtxReadDelegate<List<FilePath>> ReadFilePathList = SerializersEx.List<FilePath>(FilePath.Read);
    public static CtxWriteDelegate<List<FilePath>> WriteFilePathList = SerializersEx.List<FilePath>(FilePath.Write);
    public static CtxReadDelegate<List<ProjectResource>> ReadProjectResourceList = SerializersEx.List<ProjectResource>(ProjectResource.Read);
    public static CtxWriteDelegate<List<ProjectResource>> WriteProjectResourceList = SerializersEx.List<ProjectResource>(ProjectResource.Write);
    /// <summary>
    /// Read has to take the fields in exactly the order Write puts them: assembly paths, project
    /// folder, then resources. A change to one lambda needs the same change in the other.
    /// </summary>
    public static CtxReadDelegate<WinFormsDesignerEnvironmentModel> Read = (ctx, reader) => {
      var assembliesPaths = ReadFilePathList(ctx, reader);
      var projectFolderPath = FilePath.Read(ctx, reader);
      var projectResources = ReadProjectResourceList(ctx, reader);
      return new WinFormsDesignerEnvironmentModel(assembliesPaths, projectFolderPath, projectResources);
    };
    public static CtxWriteDelegate<WinFormsDesignerEnvironmentModel> Write = (ctx, writer, value) => {
      WriteFilePathList(ctx, writer, value.AssembliesPaths);
      FilePath.Write(ctx, writer, value.ProjectFolderPath);
      WriteProjectResourceList(ctx, writer, value.ProjectResources);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Only an object of exactly this type can be equal. The class is sealed, so this check
      // agrees with the typed Equals.
      if (obj.GetType() != GetType()) return false;
      return Equals((WinFormsDesignerEnvironmentModel) obj);
    }
    
    public bool Equals(WinFormsDesignerEnvironmentModel other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The lists compare element by element in order, so the same paths or resources in another
      // order make two environments unequal. GetHashCode uses content hashes to stay consistent
      // with this.
      return AssembliesPaths.SequenceEqual(other.AssembliesPaths) && Equals(ProjectFolderPath, other.ProjectFolderPath) && ProjectResources.SequenceEqual(other.ProjectResources);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        // Each field is folded in as r = r * 31 + hash, and overflow wraps because of unchecked.
        // For field hashes 1, 2 and 3 the result is (1 * 31 + 2) * 31 + 3 = 1026.
        __r = __r * 31 + AssembliesPaths.ContentHashCode();
        __r = __r * 31 + ProjectFolderPath.GetHashCode();
        __r = __r * 31 + ProjectResources.ContentHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("WinFormsDesignerEnvironmentModel (");
      using (printer.IndentCookie()) {
        printer.Print("assembliesPaths = "); AssembliesPaths.PrintEx(printer); printer.Println();
        printer.Print("projectFolderPath = "); ProjectFolderPath.PrintEx(printer); printer.Println();
        printer.Print("projectResources = "); ProjectResources.PrintEx(printer); printer.Println();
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
  /// <p>A path of the IDE's machine, absolute or relative to the project.</p>
  /// </summary>
  public sealed class FilePath : IPrintable, IEquatable<FilePath> {
    [CanBeNull] public String Path {get; private set;}
    public bool IsRelative {get; private set;}
    
    /// <summary>
    /// Unlike the other classes here, FilePath has no null check, so its path may be null.
    /// </summary>
    public FilePath([CanBeNull] String path, bool isRelative) {
      Path = path;
      IsRelative = isRelative;
    }
    public void Deconstruct([CanBeNull] out String path, out bool isRelative) {
      path = Path;
      isRelative = IsRelative;
    }
    
    /// <summary>
    /// Path comes first, then IsRelative, matching Write.
    /// </summary>
    public static CtxReadDelegate<FilePath> Read = (ctx, reader) => {
      var path = reader.ReadString();
      var isRelative = reader.ReadBool();
      return new FilePath(path, isRelative);
    };
    public static CtxWriteDelegate<FilePath> Write = (ctx, writer, value) => {
      writer.Write(value.Path);
      writer.Write(value.IsRelative);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((FilePath) obj);
    }
    
    public bool Equals(FilePath other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Paths compare as strings, ordinally, so case and separators count. "a/b" and "a\b" are
      // different paths, as are the same path marked relative and marked absolute.
      return Equals(Path, other.Path) && IsRelative == other.IsRelative;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        // A null path adds 0 to the hash.
        __r = __r * 31 + (Path != null ? Path.GetHashCode() : 0);
        // False adds 0 and true adds 1, so a path marked relative hashes exactly one more than the
        // same path marked absolute.
        __r = __r * 31 + IsRelative.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("FilePath (");
      using (printer.IndentCookie()) {
        printer.Print("path = "); Path.PrintEx(printer); printer.Println();
        printer.Print("isRelative = "); IsRelative.PrintEx(printer); printer.Println();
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
  /// <p>A project .resx file: the class generated for it, its text and its path.</p>
  /// </summary>
  public sealed class ProjectResource : IPrintable, IEquatable<ProjectResource> {
    [NotNull] public String TypeName {get; private set;}
    /// <summary>
    /// The constructor keeps the given array, not a copy. Changing its bytes afterwards changes
    /// Equals and GetHashCode of this object.
    /// </summary>
    [NotNull] public byte[] FileText {get; private set;}
    [NotNull] public FilePath ResourceFilePath {get; private set;}
    
    public ProjectResource([NotNull] String typeName, [NotNull] byte[] fileText, [NotNull] FilePath resourceFilePath) {
      if (typeName == null) throw new ArgumentNullException("typeName");
      if (fileText == null) throw new ArgumentNullException("fileText");
      if (resourceFilePath == null) throw new ArgumentNullException("resourceFilePath");
      TypeName = typeName;
      FileText = fileText;
      ResourceFilePath = resourceFilePath;
    }
    public void Deconstruct([NotNull] out String typeName, [NotNull] out byte[] fileText, [NotNull] out FilePath resourceFilePath) {
      typeName = TypeName;
      fileText = FileText;
      resourceFilePath = ResourceFilePath;
    }
    
    /// <summary>
    /// The type name goes first, then the file bytes, then the path. Read and Write must keep this
    /// order.
    /// </summary>
    public static CtxReadDelegate<ProjectResource> Read = (ctx, reader) => {
      var typeName = reader.ReadString();
      var fileText = reader.ReadByteArray();
      var resourceFilePath = FilePath.Read(ctx, reader);
      return new ProjectResource(typeName, fileText, resourceFilePath);
    };
    public static CtxWriteDelegate<ProjectResource> Write = (ctx, writer, value) => {
      writer.Write(value.TypeName);
      writer.Write(value.FileText);
      FilePath.Write(ctx, writer, value.ResourceFilePath);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ProjectResource) obj);
    }
    
    public bool Equals(ProjectResource other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // File text compares byte by byte, so two objects holding equal bytes in separate arrays are
      // equal.
      return Equals(TypeName, other.TypeName) && FileText.SequenceEqual(other.FileText) && Equals(ResourceFilePath, other.ResourceFilePath);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + TypeName.GetHashCode();
        __r = __r * 31 + FileText.ContentHashCode();
        __r = __r * 31 + ResourceFilePath.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("ProjectResource (");
      using (printer.IndentCookie()) {
        printer.Print("typeName = "); TypeName.PrintEx(printer); printer.Println();
        printer.Print("fileText = "); FileText.PrintEx(printer); printer.Println();
        printer.Print("resourceFilePath = "); ResourceFilePath.PrintEx(printer); printer.Println();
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
  /// <p>A resource that the designer added to a project .resx file.</p>
  /// </summary>
  public sealed class ProjectResourceItem : IPrintable, IEquatable<ProjectResourceItem> {
    [NotNull] public FilePath ResourceFile {get; private set;}
    [NotNull] public FilePath ResourcePath {get; private set;}
    [NotNull] public String ResourceName {get; private set;}
    [CanBeNull] public String TypeName {get; private set;}
    
    /// <summary>
    /// TypeName is the only optional field and is the only one not checked for null.
    /// </summary>
    public ProjectResourceItem([NotNull] FilePath resourceFile, [NotNull] FilePath resourcePath, [NotNull] String resourceName, [CanBeNull] String typeName) {
      if (resourceFile == null) throw new ArgumentNullException("resourceFile");
      if (resourcePath == null) throw new ArgumentNullException("resourcePath");
      if (resourceName == null) throw new ArgumentNullException("resourceName");
      ResourceFile = resourceFile;
      ResourcePath = resourcePath;
      ResourceName = resourceName;
      TypeName = typeName;
    }
    public void Deconstruct([NotNull] out FilePath resourceFile, [NotNull] out FilePath resourcePath, [NotNull] out String resourceName, [CanBeNull] out String typeName) {
      resourceFile = ResourceFile;
      resourcePath = ResourcePath;
      resourceName = ResourceName;
      typeName = TypeName;
    }
    
    /// <summary>
    /// The two FilePaths come first, then the name, then the type name, and Write keeps the same
    /// order.
    /// </summary>
    public static CtxReadDelegate<ProjectResourceItem> Read = (ctx, reader) => {
      var resourceFile = FilePath.Read(ctx, reader);
      var resourcePath = FilePath.Read(ctx, reader);
      var resourceName = reader.ReadString();
      // A TypeName that was null when written is read here as well.
      var typeName = reader.ReadString();
      return new ProjectResourceItem(resourceFile, resourcePath, resourceName, typeName);
    };
    public static CtxWriteDelegate<ProjectResourceItem> Write = (ctx, writer, value) => {
      FilePath.Write(ctx, writer, value.ResourceFile);
      FilePath.Write(ctx, writer, value.ResourcePath);
      writer.Write(value.ResourceName);
      writer.Write(value.TypeName);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ProjectResourceItem) obj);
    }
    
    public bool Equals(ProjectResourceItem other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // All four fields count, so two items differing only in a null TypeName against an empty one
      // are unequal.
      return Equals(ResourceFile, other.ResourceFile) && Equals(ResourcePath, other.ResourcePath) && Equals(ResourceName, other.ResourceName) && Equals(TypeName, other.TypeName);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + ResourceFile.GetHashCode();
        __r = __r * 31 + ResourcePath.GetHashCode();
        __r = __r * 31 + ResourceName.GetHashCode();
        __r = __r * 31 + (TypeName != null ? TypeName.GetHashCode() : 0);
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("ProjectResourceItem (");
      using (printer.IndentCookie()) {
        printer.Print("resourceFile = "); ResourceFile.PrintEx(printer); printer.Println();
        printer.Print("resourcePath = "); ResourcePath.PrintEx(printer); printer.Println();
        printer.Print("resourceName = "); ResourceName.PrintEx(printer); printer.Println();
        printer.Print("typeName = "); TypeName.PrintEx(printer); printer.Println();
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
  /// <p>A designer opened on a form: the form's CodeDom tree as JSON, its .resx files per culture, and what goes both ways while it is open.</p>
  /// </summary>
  public sealed class DesignerModel : RdBindableBase {
    /// <summary>
    /// DesignerTree, FileResources and TypeToAssemblyCache are set only by the constructor and go
    /// over once, with the whole model. Changing them takes a new DesignerModel, unlike the
    /// reactive members below.
    /// </summary>
    [NotNull] public String DesignerTree {get; private set;}
    [NotNull] public List<Resource> FileResources {get; private set;}
    [NotNull] public List<String> TypeToAssemblyCache {get; private set;}
    /// <summary>
    /// Each RdProperty keeps a current value. Each RdSignal keeps nothing and only delivers each
    /// value it is fired with. ExistingHandlers is a reactive list.
    /// </summary>
    [NotNull] private readonly RdProperty<bool> _Focused;
    [NotNull] private readonly RdProperty<long> _RootWindowId;
    [NotNull] private readonly RdProperty<ExternalException> _ErrorMessage;
    [NotNull] private readonly RdProperty<ExternalDesignerState> _DesignerState;
    [NotNull] private readonly RdProperty<String> _ProcessWindowId;
    [NotNull] private readonly RdList<HandlerDefinition> _ExistingHandlers;
    [NotNull] private readonly RdSignal<HandlerDefinition> _GenerateEventHandler;
    [NotNull] private readonly RdSignal<HandlerDefinition> _ShowEventHandler;
    [NotNull] private readonly RdSignal<DesignerStructureUpdate> _UpdateDesignerInfo;
    [NotNull] private readonly RdSignal<bool> _RequestUpdate;
    [NotNull] private readonly RdSignal<String> _ReloadSurface;
    [NotNull] private readonly RdSignal<ToolboxItem> _SelectedToolboxItem;
    [NotNull] private readonly RdSignal<JetBrains.Core.Unit> _ClearToolboxSelection;
    [NotNull] public IViewableProperty<bool> Focused { get { return _Focused; }}
    [NotNull] public IViewableProperty<long> RootWindowId { get { return _RootWindowId; }}
    [NotNull] public IViewableProperty<ExternalException> ErrorMessage { get { return _ErrorMessage; }}
    [NotNull] public IViewableProperty<ExternalDesignerState> DesignerState { get { return _DesignerState; }}
    [NotNull] public IViewableProperty<String> ProcessWindowId { get { return _ProcessWindowId; }}
    [NotNull] public IViewableList<HandlerDefinition> ExistingHandlers { get { return _ExistingHandlers; }}
    [NotNull] public ISignal<HandlerDefinition> GenerateEventHandler { get { return _GenerateEventHandler; }}
    [NotNull] public ISignal<HandlerDefinition> ShowEventHandler { get { return _ShowEventHandler; }}
    [NotNull] public ISignal<DesignerStructureUpdate> UpdateDesignerInfo { get { return _UpdateDesignerInfo; }}
    [NotNull] public ISignal<bool> RequestUpdate { get { return _RequestUpdate; }}
    [NotNull] public ISignal<String> ReloadSurface { get { return _ReloadSurface; }}
    [NotNull] public ISignal<ToolboxItem> SelectedToolboxItem { get { return _SelectedToolboxItem; }}
    [NotNull] public ISignal<JetBrains.Core.Unit> ClearToolboxSelection { get { return _ClearToolboxSelection; }}
    
    #region Constructors
    
    private DesignerModel([NotNull] String designerTree, [NotNull] List<Resource> fileResources, [NotNull] List<String> typeToAssemblyCache, [NotNull] RdProperty<bool> focused, [NotNull] RdProperty<long> rootWindowId, [NotNull] RdProperty<ExternalException> errorMessage, [NotNull] RdProperty<ExternalDesignerState> designerState, [NotNull] RdProperty<String> processWindowId, [NotNull] RdList<HandlerDefinition> existingHandlers, [NotNull] RdSignal<HandlerDefinition> generateEventHandler, [NotNull] RdSignal<HandlerDefinition> showEventHandler, [NotNull] RdSignal<DesignerStructureUpdate> updateDesignerInfo, [NotNull] RdSignal<bool> requestUpdate, [NotNull] RdSignal<String> reloadSurface, [NotNull] RdSignal<ToolboxItem> selectedToolboxItem, [NotNull] RdSignal<JetBrains.Core.Unit> clearToolboxSelection) {
      if (designerTree == null) throw new ArgumentNullException("designerTree");
      if (fileResources == null) throw new ArgumentNullException("fileResources");
      if (typeToAssemblyCache == null) throw new ArgumentNullException("typeToAssemblyCache");
      if (focused == null) throw new ArgumentNullException("focused");
      if (rootWindowId == null) throw new ArgumentNullException("rootWindowId");
      if (errorMessage == null) throw new ArgumentNullException("errorMessage");
      if (designerState == null) throw new ArgumentNullException("designerState");
      if (processWindowId == null) throw new ArgumentNullException("processWindowId");
      if (existingHandlers == null) throw new ArgumentNullException("existingHandlers");
      if (generateEventHandler == null) throw new ArgumentNullException("generateEventHandler");
      if (showEventHandler == null) throw new ArgumentNullException("showEventHandler");
      if (updateDesignerInfo == null) throw new ArgumentNullException("updateDesignerInfo");
      if (requestUpdate == null) throw new ArgumentNullException("requestUpdate");
      if (reloadSurface == null) throw new ArgumentNullException("reloadSurface");
      if (selectedToolboxItem == null) throw new ArgumentNullException("selectedToolboxItem");
      if (clearToolboxSelection == null) throw new ArgumentNullException("clearToolboxSelection");
      DesignerTree = designerTree;
      FileResources = fileResources;
      TypeToAssemblyCache = typeToAssemblyCache;
      _Focused = focused;
      _RootWindowId = rootWindowId;
      _ErrorMessage = errorMessage;
      _DesignerState = designerState;
      _ProcessWindowId = processWindowId;
      _ExistingHandlers = existingHandlers;
      _GenerateEventHandler = generateEventHandler;
      _ShowEventHandler = showEventHandler;
      _UpdateDesignerInfo = updateDesignerInfo;
      _RequestUpdate = requestUpdate;
      _ReloadSurface = reloadSurface;
      _SelectedToolboxItem = selectedToolboxItem;
      _ClearToolboxSelection = clearToolboxSelection;
      // All five properties are marked because their values are plain data: a bool, a long, an
      // ExternalException, an enum and a string. The list and the signals are left unmarked.
      _Focused.OptimizeNested = true;
      _RootWindowId.OptimizeNested = true;
      _ErrorMessage.OptimizeNested = true;
      _DesignerState.OptimizeNested = true;
      _ProcessWindowId.OptimizeNested = true;
      
      BindableChildren.Add(new KeyValuePair<string, object>("focused", _Focused));
      BindableChildren.Add(new KeyValuePair<string, object>("rootWindowId", _RootWindowId));
      BindableChildren.Add(new KeyValuePair<string, object>("errorMessage", _ErrorMessage));
      BindableChildren.Add(new KeyValuePair<string, object>("designerState", _DesignerState));
      BindableChildren.Add(new KeyValuePair<string, object>("processWindowId", _ProcessWindowId));
      BindableChildren.Add(new KeyValuePair<string, object>("existingHandlers", _ExistingHandlers));
      BindableChildren.Add(new KeyValuePair<string, object>("generateEventHandler", _GenerateEventHandler));
      BindableChildren.Add(new KeyValuePair<string, object>("showEventHandler", _ShowEventHandler));
      BindableChildren.Add(new KeyValuePair<string, object>("updateDesignerInfo", _UpdateDesignerInfo));
      BindableChildren.Add(new KeyValuePair<string, object>("requestUpdate", _RequestUpdate));
      BindableChildren.Add(new KeyValuePair<string, object>("reloadSurface", _ReloadSurface));
      BindableChildren.Add(new KeyValuePair<string, object>("selectedToolboxItem", _SelectedToolboxItem));
      BindableChildren.Add(new KeyValuePair<string, object>("clearToolboxSelection", _ClearToolboxSelection));
    }
    /// <summary>
    /// The three plain fields come from the caller, and every reactive member starts fresh. Focused
    /// starts false, RootWindowId 0 and DesignerState Idle. ErrorMessage and ProcessWindowId are
    /// given no initial value.
    /// </summary>
    public DesignerModel([NotNull] String designerTree, [NotNull] List<Resource> fileResources, [NotNull] List<String> typeToAssemblyCache) : this(
      designerTree,
      fileResources,
      typeToAssemblyCache,
      new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false),
      new RdProperty<long>(JetBrains.Rd.Impl.Serializers.ReadLong, JetBrains.Rd.Impl.Serializers.WriteLong, 0L),
      new RdProperty<ExternalException>(ReadExternalExceptionNullable, WriteExternalExceptionNullable),
      new RdProperty<ExternalDesignerState>(ReadExternalDesignerState, WriteExternalDesignerState, ExternalDesignerState.Idle),
      new RdProperty<String>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdList<HandlerDefinition>(HandlerDefinition.Read, HandlerDefinition.Write),
      new RdSignal<HandlerDefinition>(HandlerDefinition.Read, HandlerDefinition.Write),
      new RdSignal<HandlerDefinition>(HandlerDefinition.Read, HandlerDefinition.Write),
      new RdSignal<DesignerStructureUpdate>(ReadDesignerStructureUpdateNullable, WriteDesignerStructureUpdateNullable),
      new RdSignal<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool),
      new RdSignal<String>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString),
      new RdSignal<ToolboxItem>(ReadToolboxItemNullable, WriteToolboxItemNullable),
      new RdSignal<JetBrains.Core.Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid)
    ) {}
    #endregion
    public static CtxReadDelegate<ExternalException> ReadExternalExceptionNullable = ExternalException.Read.NullableClass();
    public static CtxWriteDelegate<ExternalException> WriteExternalExceptionNullable = ExternalException.Write.NullableClass();
    /// <summary>
    /// The state goes over as its int value. An int that matches no member still casts without
    /// error, giving an undefined state.
    /// </summary>
    public static CtxReadDelegate<ExternalDesignerState> ReadExternalDesignerState = new CtxReadDelegate<ExternalDesignerState>((ctx, reader) => (ExternalDesignerState)reader.ReadInt());
    public static CtxWriteDelegate<ExternalDesignerState> WriteExternalDesignerState = new CtxWriteDelegate<ExternalDesignerState>((ctx, writer, value) => writer.Write((int) value));
    public static CtxReadDelegate<DesignerStructureUpdate> ReadDesignerStructureUpdateNullable = DesignerStructureUpdate.Read.NullableClass();
    public static CtxWriteDelegate<DesignerStructureUpdate> WriteDesignerStructureUpdateNullable = DesignerStructureUpdate.Write.NullableClass();
    public static CtxReadDelegate<ToolboxItem> ReadToolboxItemNullable = ToolboxItem.Read.NullableClass();
    public static CtxWriteDelegate<ToolboxItem> WriteToolboxItemNullable = ToolboxItem.Write.NullableClass();
    public static CtxReadDelegate<List<Resource>> ReadResourceList = SerializersEx.List<Resource>(Resource.Read);
    public static CtxWriteDelegate<List<Resource>> WriteResourceList = SerializersEx.List<Resource>(Resource.Write);
    public static CtxReadDelegate<List<String>> ReadStringList = SerializersEx.List<String>(JetBrains.Rd.Impl.Serializers.ReadString);
    public static CtxWriteDelegate<List<String>> WriteStringList = SerializersEx.List<String>(JetBrains.Rd.Impl.Serializers.WriteString);
    /// <summary>
    /// A DesignerModel goes over with its RdId first, then the three plain fields, then every
    /// reactive member in declaration order. Write below has to keep exactly this order, or every
    /// later field is read from the wrong bytes.
    /// </summary>
    public static CtxReadDelegate<DesignerModel> Read = (ctx, reader) => {
      var _id = RdId.Read(reader);
      var designerTree = reader.ReadString();
      var fileResources = ReadResourceList(ctx, reader);
      var typeToAssemblyCache = ReadStringList(ctx, reader);
      var focused = RdProperty<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var rootWindowId = RdProperty<long>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadLong, JetBrains.Rd.Impl.Serializers.WriteLong);
      var errorMessage = RdProperty<ExternalException>.Read(ctx, reader, ReadExternalExceptionNullable, WriteExternalExceptionNullable);
      var designerState = RdProperty<ExternalDesignerState>.Read(ctx, reader, ReadExternalDesignerState, WriteExternalDesignerState);
      var processWindowId = RdProperty<String>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var existingHandlers = RdList<HandlerDefinition>.Read(ctx, reader, HandlerDefinition.Read, HandlerDefinition.Write);
      var generateEventHandler = RdSignal<HandlerDefinition>.Read(ctx, reader, HandlerDefinition.Read, HandlerDefinition.Write);
      var showEventHandler = RdSignal<HandlerDefinition>.Read(ctx, reader, HandlerDefinition.Read, HandlerDefinition.Write);
      var updateDesignerInfo = RdSignal<DesignerStructureUpdate>.Read(ctx, reader, ReadDesignerStructureUpdateNullable, WriteDesignerStructureUpdateNullable);
      var requestUpdate = RdSignal<bool>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool);
      var reloadSurface = RdSignal<String>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString);
      var selectedToolboxItem = RdSignal<ToolboxItem>.Read(ctx, reader, ReadToolboxItemNullable, WriteToolboxItemNullable);
      var clearToolboxSelection = RdSignal<JetBrains.Core.Unit>.Read(ctx, reader, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid);
      // WithId gives the copy the sender's id, so both ends refer to the same designer entry.
      var _result = new DesignerModel(designerTree, fileResources, typeToAssemblyCache, focused, rootWindowId, errorMessage, designerState, processWindowId, existingHandlers, generateEventHandler, showEventHandler, updateDesignerInfo, requestUpdate, reloadSurface, selectedToolboxItem, clearToolboxSelection).WithId(_id);
      return _result;
    };
    public static CtxWriteDelegate<DesignerModel> Write = (ctx, writer, value) => {
      // The id goes first because Read takes it first.
      value.RdId.Write(writer);
      writer.Write(value.DesignerTree);
      WriteResourceList(ctx, writer, value.FileResources);
      WriteStringList(ctx, writer, value.TypeToAssemblyCache);
      RdProperty<bool>.Write(ctx, writer, value._Focused);
      RdProperty<long>.Write(ctx, writer, value._RootWindowId);
      RdProperty<ExternalException>.Write(ctx, writer, value._ErrorMessage);
      RdProperty<ExternalDesignerState>.Write(ctx, writer, value._DesignerState);
      RdProperty<String>.Write(ctx, writer, value._ProcessWindowId);
      RdList<HandlerDefinition>.Write(ctx, writer, value._ExistingHandlers);
      RdSignal<HandlerDefinition>.Write(ctx, writer, value._GenerateEventHandler);
      RdSignal<HandlerDefinition>.Write(ctx, writer, value._ShowEventHandler);
      RdSignal<DesignerStructureUpdate>.Write(ctx, writer, value._UpdateDesignerInfo);
      RdSignal<bool>.Write(ctx, writer, value._RequestUpdate);
      RdSignal<String>.Write(ctx, writer, value._ReloadSurface);
      RdSignal<ToolboxItem>.Write(ctx, writer, value._SelectedToolboxItem);
      RdSignal<JetBrains.Core.Unit>.Write(ctx, writer, value._ClearToolboxSelection);
    };
    #region Printable
    
    public override void Print(PrettyPrinter printer) {
      printer.Println("DesignerModel (");
      using (printer.IndentCookie()) {
        printer.Print("designerTree = "); DesignerTree.PrintEx(printer); printer.Println();
        printer.Print("fileResources = "); FileResources.PrintEx(printer); printer.Println();
        printer.Print("typeToAssemblyCache = "); TypeToAssemblyCache.PrintEx(printer); printer.Println();
        printer.Print("focused = "); _Focused.PrintEx(printer); printer.Println();
        printer.Print("rootWindowId = "); _RootWindowId.PrintEx(printer); printer.Println();
        printer.Print("errorMessage = "); _ErrorMessage.PrintEx(printer); printer.Println();
        printer.Print("designerState = "); _DesignerState.PrintEx(printer); printer.Println();
        printer.Print("processWindowId = "); _ProcessWindowId.PrintEx(printer); printer.Println();
        printer.Print("existingHandlers = "); _ExistingHandlers.PrintEx(printer); printer.Println();
        printer.Print("generateEventHandler = "); _GenerateEventHandler.PrintEx(printer); printer.Println();
        printer.Print("showEventHandler = "); _ShowEventHandler.PrintEx(printer); printer.Println();
        printer.Print("updateDesignerInfo = "); _UpdateDesignerInfo.PrintEx(printer); printer.Println();
        printer.Print("requestUpdate = "); _RequestUpdate.PrintEx(printer); printer.Println();
        printer.Print("reloadSurface = "); _ReloadSurface.PrintEx(printer); printer.Println();
        printer.Print("selectedToolboxItem = "); _SelectedToolboxItem.PrintEx(printer); printer.Println();
        printer.Print("clearToolboxSelection = "); _ClearToolboxSelection.PrintEx(printer); printer.Println();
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
  /// <p>A form's .resx file of one culture.</p>
  /// </summary>
  public sealed class Resource : IPrintable, IEquatable<Resource> {
    [NotNull] public String Culture {get; private set;}
    /// <summary>
    /// The array is stored as given and compared byte by byte, so changing it afterwards changes
    /// equality and the hash.
    /// </summary>
    [NotNull] public byte[] FileText {get; private set;}
    
    public Resource([NotNull] String culture, [NotNull] byte[] fileText) {
      if (culture == null) throw new ArgumentNullException("culture");
      if (fileText == null) throw new ArgumentNullException("fileText");
      Culture = culture;
      FileText = fileText;
    }
    public void Deconstruct([NotNull] out String culture, [NotNull] out byte[] fileText) {
      culture = Culture;
      fileText = FileText;
    }
    
    /// <summary>
    /// Culture goes first, then the file bytes, and Write mirrors this.
    /// </summary>
    public static CtxReadDelegate<Resource> Read = (ctx, reader) => {
      var culture = reader.ReadString();
      var fileText = reader.ReadByteArray();
      return new Resource(culture, fileText);
    };
    public static CtxWriteDelegate<Resource> Write = (ctx, writer, value) => {
      writer.Write(value.Culture);
      writer.Write(value.FileText);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((Resource) obj);
    }
    
    public bool Equals(Resource other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(Culture, other.Culture) && FileText.SequenceEqual(other.FileText);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Culture.GetHashCode();
        __r = __r * 31 + FileText.ContentHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("Resource (");
      using (printer.IndentCookie()) {
        printer.Print("culture = "); Culture.PrintEx(printer); printer.Println();
        printer.Print("fileText = "); FileText.PrintEx(printer); printer.Println();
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
  /// <p>An error to show in the IDE.</p>
  /// </summary>
  public sealed class ExternalException : IPrintable, IEquatable<ExternalException> {
    [NotNull] public String Message {get; private set;}
    [CanBeNull] public String StackTrace {get; private set;}
    public ExceptionPresentation Presentation {get; private set;}
    
    /// <summary>
    /// StackTrace is optional and not checked. Message is required.
    /// </summary>
    public ExternalException([NotNull] String message, [CanBeNull] String stackTrace, ExceptionPresentation presentation) {
      if (message == null) throw new ArgumentNullException("message");
      Message = message;
      StackTrace = stackTrace;
      Presentation = presentation;
    }
    public void Deconstruct([NotNull] out String message, [CanBeNull] out String stackTrace, out ExceptionPresentation presentation) {
      message = Message;
      stackTrace = StackTrace;
      presentation = Presentation;
    }
    
    /// <summary>
    /// The message comes first, then the stack trace, which may be null, then the presentation as
    /// an int.
    /// </summary>
    public static CtxReadDelegate<ExternalException> Read = (ctx, reader) => {
      var message = reader.ReadString();
      var stackTrace = reader.ReadString();
      // The int maps back to ExceptionPresentation by member position. An int with no member casts
      // without error to an undefined value.
      var presentation = (ExceptionPresentation)reader.ReadInt();
      return new ExternalException(message, stackTrace, presentation);
    };
    public static CtxWriteDelegate<ExternalException> Write = (ctx, writer, value) => {
      writer.Write(value.Message);
      writer.Write(value.StackTrace);
      writer.Write((int)value.Presentation);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ExternalException) obj);
    }
    
    public bool Equals(ExternalException other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(Message, other.Message) && Equals(StackTrace, other.StackTrace) && Presentation == other.Presentation;
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Message.GetHashCode();
        __r = __r * 31 + (StackTrace != null ? StackTrace.GetHashCode() : 0);
        // The enum adds its int value, so Silent adds 2.
        __r = __r * 31 + (int) Presentation;
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("ExternalException (");
      using (printer.IndentCookie()) {
        printer.Print("message = "); Message.PrintEx(printer); printer.Println();
        printer.Print("stackTrace = "); StackTrace.PrintEx(printer); printer.Println();
        printer.Print("presentation = "); Presentation.PrintEx(printer); printer.Println();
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
  /// <p>How the IDE shows an error.</p>
  /// </summary>
  public enum ExceptionPresentation {
    /// <summary>
    /// Position sets the wire value: Default is 0, FullScreen 1, Silent 2. Inserting or reordering
    /// members changes what each number already in use means, so new members belong at the end.
    /// </summary>
    Default,
    FullScreen,
    Silent
  }
  
  
  /// <summary>
  /// <p>What the designer is doing.</p>
  /// </summary>
  public enum ExternalDesignerState {
    /// <summary>
    /// Position sets the wire value: Idle 0, Loading 1, READY 2, Loaded 3, ModifiedAwaitingReload
    /// 4, RegeneratingCSharpDesignerFile 5, InternalError 6. Idle is also the initial DesignerState
    /// of a new DesignerModel.
    /// </summary>
    Idle,
    Loading,
    READY,
    Loaded,
    ModifiedAwaitingReload,
    RegeneratingCSharpDesignerFile,
    InternalError
  }
  
  
  /// <summary>
  /// <p>An event handler method of the form's class: its name and parameters.</p>
  /// </summary>
  public sealed class HandlerDefinition : IPrintable, IEquatable<HandlerDefinition> {
    [NotNull] public String Name {get; private set;}
    /// <summary>
    /// Parameters compare element by element in order. The same name with its parameters in another
    /// order counts as a different handler.
    /// </summary>
    [NotNull] public ParameterDefinition[] Parameters {get; private set;}
    
    public HandlerDefinition([NotNull] String name, [NotNull] ParameterDefinition[] parameters) {
      if (name == null) throw new ArgumentNullException("name");
      if (parameters == null) throw new ArgumentNullException("parameters");
      Name = name;
      Parameters = parameters;
    }
    public void Deconstruct([NotNull] out String name, [NotNull] out ParameterDefinition[] parameters) {
      name = Name;
      parameters = Parameters;
    }
    
    /// <summary>
    /// The handler's parameters go over through this element-wise array serializer, in order.
    /// </summary>
    public static CtxReadDelegate<ParameterDefinition[]> ReadParameterDefinitionArray = ParameterDefinition.Read.Array();
    public static CtxWriteDelegate<ParameterDefinition[]> WriteParameterDefinitionArray = ParameterDefinition.Write.Array();
    /// <summary>
    /// Name goes first, then the parameter array, and Write mirrors this.
    /// </summary>
    public static CtxReadDelegate<HandlerDefinition> Read = (ctx, reader) => {
      var name = reader.ReadString();
      var parameters = ReadParameterDefinitionArray(ctx, reader);
      return new HandlerDefinition(name, parameters);
    };
    public static CtxWriteDelegate<HandlerDefinition> Write = (ctx, writer, value) => {
      writer.Write(value.Name);
      WriteParameterDefinitionArray(ctx, writer, value.Parameters);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((HandlerDefinition) obj);
    }
    
    public bool Equals(HandlerDefinition other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(Name, other.Name) && Parameters.SequenceEqual(other.Parameters);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Name.GetHashCode();
        __r = __r * 31 + Parameters.ContentHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("HandlerDefinition (");
      using (printer.IndentCookie()) {
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("parameters = "); Parameters.PrintEx(printer); printer.Println();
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
  /// <p>A parameter of an event handler: its name and full type name.</p>
  /// </summary>
  public sealed class ParameterDefinition : IPrintable, IEquatable<ParameterDefinition> {
    [NotNull] public String Name {get; private set;}
    [NotNull] public String TypeName {get; private set;}
    
    public ParameterDefinition([NotNull] String name, [NotNull] String typeName) {
      if (name == null) throw new ArgumentNullException("name");
      if (typeName == null) throw new ArgumentNullException("typeName");
      Name = name;
      TypeName = typeName;
    }
    public void Deconstruct([NotNull] out String name, [NotNull] out String typeName) {
      name = Name;
      typeName = TypeName;
    }
    
    /// <summary>
    /// Name goes first, then the type name.
    /// </summary>
    public static CtxReadDelegate<ParameterDefinition> Read = (ctx, reader) => {
      var name = reader.ReadString();
      var typeName = reader.ReadString();
      return new ParameterDefinition(name, typeName);
    };
    public static CtxWriteDelegate<ParameterDefinition> Write = (ctx, writer, value) => {
      writer.Write(value.Name);
      writer.Write(value.TypeName);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ParameterDefinition) obj);
    }
    
    public bool Equals(ParameterDefinition other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(Name, other.Name) && Equals(TypeName, other.TypeName);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Name.GetHashCode();
        __r = __r * 31 + TypeName.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("ParameterDefinition (");
      using (printer.IndentCookie()) {
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("typeName = "); TypeName.PrintEx(printer); printer.Println();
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
  /// <p>A toolbox item selected in the IDE: the type's full name and its assembly's path.</p>
  /// </summary>
  public sealed class ToolboxItem : IPrintable, IEquatable<ToolboxItem> {
    [NotNull] public String Fqn {get; private set;}
    [NotNull] public FilePath AssemblyPath {get; private set;}
    
    public ToolboxItem([NotNull] String fqn, [NotNull] FilePath assemblyPath) {
      if (fqn == null) throw new ArgumentNullException("fqn");
      if (assemblyPath == null) throw new ArgumentNullException("assemblyPath");
      Fqn = fqn;
      AssemblyPath = assemblyPath;
    }
    public void Deconstruct([NotNull] out String fqn, [NotNull] out FilePath assemblyPath) {
      fqn = Fqn;
      assemblyPath = AssemblyPath;
    }
    
    /// <summary>
    /// The full name goes first, then the assembly path.
    /// </summary>
    public static CtxReadDelegate<ToolboxItem> Read = (ctx, reader) => {
      var fqn = reader.ReadString();
      var assemblyPath = FilePath.Read(ctx, reader);
      return new ToolboxItem(fqn, assemblyPath);
    };
    public static CtxWriteDelegate<ToolboxItem> Write = (ctx, writer, value) => {
      writer.Write(value.Fqn);
      FilePath.Write(ctx, writer, value.AssemblyPath);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((ToolboxItem) obj);
    }
    
    public bool Equals(ToolboxItem other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(Fqn, other.Fqn) && Equals(AssemblyPath, other.AssemblyPath);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + Fqn.GetHashCode();
        __r = __r * 31 + AssemblyPath.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("ToolboxItem (");
      using (printer.IndentCookie()) {
        printer.Print("fqn = "); Fqn.PrintEx(printer); printer.Println();
        printer.Print("assemblyPath = "); AssemblyPath.PrintEx(printer); printer.Println();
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
  /// <p>The designer's changes: the regenerated InitializeComponent method, the form's fields as JSON, the changed .resx files and the changed elements.</p>
  /// </summary>
  public sealed class DesignerStructureUpdate : IPrintable, IEquatable<DesignerStructureUpdate> {
    [NotNull] public String InitializeComponent {get; private set;}
    [NotNull] public String Fields {get; private set;}
    /// <summary>
    /// Resources may be null, and null stays distinct from an empty array. The two are unequal, and
    /// only null adds 0 to the hash.
    /// </summary>
    [CanBeNull] public Resource[] Resources {get; private set;}
    [NotNull] public DesignerChangedElements ChangedElements {get; private set;}
    
    public DesignerStructureUpdate([NotNull] String initializeComponent, [NotNull] String fields, [CanBeNull] Resource[] resources, [NotNull] DesignerChangedElements changedElements) {
      if (initializeComponent == null) throw new ArgumentNullException("initializeComponent");
      if (fields == null) throw new ArgumentNullException("fields");
      if (changedElements == null) throw new ArgumentNullException("changedElements");
      InitializeComponent = initializeComponent;
      Fields = fields;
      Resources = resources;
      ChangedElements = changedElements;
    }
    public void Deconstruct([NotNull] out String initializeComponent, [NotNull] out String fields, [CanBeNull] out Resource[] resources, [NotNull] out DesignerChangedElements changedElements) {
      initializeComponent = InitializeComponent;
      fields = Fields;
      resources = Resources;
      changedElements = ChangedElements;
    }
    
    public static CtxReadDelegate<Resource[]> ReadResourceArray = Resource.Read.Array();
    public static CtxWriteDelegate<Resource[]> WriteResourceArray = Resource.Write.Array();
    /// <summary>
    /// The NullableClass wrapper is what lets a null Resources array go on the wire. The plain
    /// array serializers above are used only through it.
    /// </summary>
    public static CtxReadDelegate<Resource[]> ReadResourceArrayNullable = ReadResourceArray.NullableClass();
    public static CtxWriteDelegate<Resource[]> WriteResourceArrayNullable = WriteResourceArray.NullableClass();
    /// <summary>
    /// The field order is InitializeComponent, Fields, Resources, then ChangedElements, and Write
    /// mirrors it.
    /// </summary>
    public static CtxReadDelegate<DesignerStructureUpdate> Read = (ctx, reader) => {
      var initializeComponent = reader.ReadString();
      var fields = reader.ReadString();
      var resources = ReadResourceArrayNullable(ctx, reader);
      var changedElements = DesignerChangedElements.Read(ctx, reader);
      return new DesignerStructureUpdate(initializeComponent, fields, resources, changedElements);
    };
    public static CtxWriteDelegate<DesignerStructureUpdate> Write = (ctx, writer, value) => {
      writer.Write(value.InitializeComponent);
      writer.Write(value.Fields);
      WriteResourceArrayNullable(ctx, writer, value.Resources);
      DesignerChangedElements.Write(ctx, writer, value.ChangedElements);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((DesignerStructureUpdate) obj);
    }
    
    public bool Equals(DesignerStructureUpdate other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Resources are equal only when both are null, or both are non-null with equal elements in
      // the same order. A null array never equals an empty one.
      return Equals(InitializeComponent, other.InitializeComponent) && Equals(Fields, other.Fields) && (ReferenceEquals(Resources, other.Resources) || (Resources != null && other.Resources != null && Resources.SequenceEqual(other.Resources))) && Equals(ChangedElements, other.ChangedElements);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + InitializeComponent.GetHashCode();
        __r = __r * 31 + Fields.GetHashCode();
        __r = __r * 31 + (Resources != null ? Resources.ContentHashCode() : 0);
        __r = __r * 31 + ChangedElements.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("DesignerStructureUpdate (");
      using (printer.IndentCookie()) {
        printer.Print("initializeComponent = "); InitializeComponent.PrintEx(printer); printer.Println();
        printer.Print("fields = "); Fields.PrintEx(printer); printer.Println();
        printer.Print("resources = "); Resources.PrintEx(printer); printer.Println();
        printer.Print("changedElements = "); ChangedElements.PrintEx(printer); printer.Println();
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
  /// <p>The components renamed, and the others changed, added or removed, since the last update.</p>
  /// </summary>
  public sealed class DesignerChangedElements : IPrintable, IEquatable<DesignerChangedElements> {
    /// <summary>
    /// Both arrays are required, so an empty change set is two empty arrays, never null.
    /// </summary>
    [NotNull] public DesignerRenamedElement[] RenamedElements {get; private set;}
    [NotNull] public String[] AffectedElements {get; private set;}
    
    public DesignerChangedElements([NotNull] DesignerRenamedElement[] renamedElements, [NotNull] String[] affectedElements) {
      if (renamedElements == null) throw new ArgumentNullException("renamedElements");
      if (affectedElements == null) throw new ArgumentNullException("affectedElements");
      RenamedElements = renamedElements;
      AffectedElements = affectedElements;
    }
    public void Deconstruct([NotNull] out DesignerRenamedElement[] renamedElements, [NotNull] out String[] affectedElements) {
      renamedElements = RenamedElements;
      affectedElements = AffectedElements;
    }
    
    public static CtxReadDelegate<DesignerRenamedElement[]> ReadDesignerRenamedElementArray = DesignerRenamedElement.Read.Array();
    public static CtxWriteDelegate<DesignerRenamedElement[]> WriteDesignerRenamedElementArray = DesignerRenamedElement.Write.Array();
    public static CtxReadDelegate<String[]> ReadStringArray = JetBrains.Rd.Impl.Serializers.ReadString.Array();
    public static CtxWriteDelegate<String[]> WriteStringArray = JetBrains.Rd.Impl.Serializers.WriteString.Array();
    /// <summary>
    /// The renamed elements go first, then the affected names, and Write mirrors this.
    /// </summary>
    public static CtxReadDelegate<DesignerChangedElements> Read = (ctx, reader) => {
      var renamedElements = ReadDesignerRenamedElementArray(ctx, reader);
      var affectedElements = ReadStringArray(ctx, reader);
      return new DesignerChangedElements(renamedElements, affectedElements);
    };
    public static CtxWriteDelegate<DesignerChangedElements> Write = (ctx, writer, value) => {
      WriteDesignerRenamedElementArray(ctx, writer, value.RenamedElements);
      WriteStringArray(ctx, writer, value.AffectedElements);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((DesignerChangedElements) obj);
    }
    
    public bool Equals(DesignerChangedElements other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Both arrays compare in order, so the same renames listed in another order are unequal.
      return RenamedElements.SequenceEqual(other.RenamedElements) && AffectedElements.SequenceEqual(other.AffectedElements);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + RenamedElements.ContentHashCode();
        __r = __r * 31 + AffectedElements.ContentHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("DesignerChangedElements (");
      using (printer.IndentCookie()) {
        printer.Print("renamedElements = "); RenamedElements.PrintEx(printer); printer.Println();
        printer.Print("affectedElements = "); AffectedElements.PrintEx(printer); printer.Println();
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
  /// <p>A component renamed.</p>
  /// </summary>
  public sealed class DesignerRenamedElement : IPrintable, IEquatable<DesignerRenamedElement> {
    [NotNull] public String OldName {get; private set;}
    [NotNull] public String NewName {get; private set;}
    
    public DesignerRenamedElement([NotNull] String oldName, [NotNull] String newName) {
      if (oldName == null) throw new ArgumentNullException("oldName");
      if (newName == null) throw new ArgumentNullException("newName");
      OldName = oldName;
      NewName = newName;
    }
    public void Deconstruct([NotNull] out String oldName, [NotNull] out String newName) {
      oldName = OldName;
      newName = NewName;
    }
    
    /// <summary>
    /// OldName goes over before NewName.
    /// </summary>
    public static CtxReadDelegate<DesignerRenamedElement> Read = (ctx, reader) => {
      var oldName = reader.ReadString();
      var newName = reader.ReadString();
      return new DesignerRenamedElement(oldName, newName);
    };
    public static CtxWriteDelegate<DesignerRenamedElement> Write = (ctx, writer, value) => {
      writer.Write(value.OldName);
      writer.Write(value.NewName);
    };
    
    #region Equals
    
    public override bool Equals(System.Object obj) {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((DesignerRenamedElement) obj);
    }
    
    public bool Equals(DesignerRenamedElement other) {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Both names count and their roles differ, so a rename from a to b is not equal to one from
      // b to a.
      return Equals(OldName, other.OldName) && Equals(NewName, other.NewName);
    }
    #endregion
    #region Hash code
    
    public override int GetHashCode() {
      unchecked {
        var __r = 0;
        __r = __r * 31 + OldName.GetHashCode();
        __r = __r * 31 + NewName.GetHashCode();
        return __r;
      }
    }
    #endregion
    #region Printable
    
    public void Print(PrettyPrinter printer) {
      printer.Println("DesignerRenamedElement (");
      using (printer.IndentCookie()) {
        printer.Print("oldName = "); OldName.PrintEx(printer); printer.Println();
        printer.Print("newName = "); NewName.PrintEx(printer); printer.Println();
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
