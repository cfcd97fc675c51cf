// Stand-in for the Rider host's services with the frontend that plug-ins use: icons as the frontend draws them, the data
// context of an action the frontend invokes (made by the data rule providers from the data constants it sends), the
// message boxes and notifications, background tasks, the diagnostics' special paths, the unit test host's continuous
// testing properties, the solution manager and the
// alternate project outputs (Unity projects built elsewhere; none here).
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.Notifications;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.Rider.Model
{
  /// <summary>An icon as the frontend draws it: by its id.</summary>
  public sealed class IconModel : IPrintable
  {
    public IconModel(string id) { Id = id; }

    public string Id { get; }

    public void Print(PrettyPrinter printer) => printer.Print(Id);
    public override string ToString() => Id;

    public static readonly CtxReadDelegate<IconModel> Read = (ctx, reader) => new IconModel(reader.ReadString());
    public static readonly CtxWriteDelegate<IconModel> Write = (ctx, writer, value) => writer.Write(value.Id);
  }

  [Flags]
  public enum RdUnitTestStatus { Unknown = 0, Success = 1, Failed = 2, Ignored = 4, Running = 8, Aborted = 16, Pending = 32 }

  /// <summary>What the frontend puts in the data context of an action it invokes.</summary>
  public abstract class RdDataConstant { }

  public enum RdSpecialPathKind { File, Directory }

  public sealed class RdSpecialPath : IPrintable
  {
    public RdSpecialPath(string id, string presentableName, string path, RdSpecialPathKind kind)
    {
      Id = id;
      PresentableName = presentableName;
      Path = path;
      Kind = kind;
    }

    public string Id { get; }
    public string PresentableName { get; }
    public string Path { get; }
    public RdSpecialPathKind Kind { get; }

    public void Print(PrettyPrinter printer) => printer.Print($"{PresentableName}: {Path}");

    public static readonly CtxReadDelegate<RdSpecialPath> Read = (ctx, reader) =>
      new RdSpecialPath(reader.ReadString(), reader.ReadString(), reader.ReadString(), (RdSpecialPathKind) reader.ReadInt());
    public static readonly CtxWriteDelegate<RdSpecialPath> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      writer.Write(value.PresentableName);
      writer.Write(value.Path);
      writer.Write((int) value.Kind);
    };
  }

  /// <summary>The solution's diagnostics: the special paths the frontend lists (logs, caches, ...).</summary>
  public sealed class DiagnosticsModel : RdExtBase
  {
    private readonly RdMap<string, RdSpecialPath> _SpecialPaths =
      new RdMap<string, RdSpecialPath>(Serializers.ReadString, Serializers.WriteString, RdSpecialPath.Read, RdSpecialPath.Write);

    public DiagnosticsModel() { BindableChildren.Add(new KeyValuePair<string, object>("specialPaths", _SpecialPaths)); }

    public IViewableMap<string, RdSpecialPath> SpecialPaths => _SpecialPaths;

    /// <summary>
    /// SerializationHash is fixed at 0 and Register adds nothing in this stub; a generated Rd
    /// extension carries a hash of its own model, and the two sides compare it when the extension
    /// binds.
    /// </summary>
    protected override long SerializationHash => 0;
    protected override Action<ISerializers> Register => _ => { };
  }

  public static class SolutionDiagnosticsModelEx
  {
    public static DiagnosticsModel GetDiagnosticsModel(this Solution solution) => solution.GetOrCreateExtension("diagnosticsModel", () => new DiagnosticsModel());
  }

  public enum RdContinuousTestingTriggerMode { With_build, On_save }

  /// <summary>A continuous testing mode the frontend offers a session.</summary>
  public sealed class RdContinuousTestingModeDescriptor : IPrintable
  {
    public RdContinuousTestingModeDescriptor(int id, string presentableName, IconModel icon)
    {
      Id = id;
      PresentableName = presentableName;
      Icon = icon;
    }

    public int Id { get; }
    public string PresentableName { get; }
    public IconModel Icon { get; }

    public void Print(PrettyPrinter printer) => printer.Print($"{Id} {PresentableName} ({Icon?.Id})");

    public static readonly CtxReadDelegate<RdContinuousTestingModeDescriptor> Read = (ctx, reader) =>
      new RdContinuousTestingModeDescriptor(reader.ReadInt(), reader.ReadString(), reader.ReadBool() ? IconModel.Read(ctx, reader) : null);
    public static readonly CtxWriteDelegate<RdContinuousTestingModeDescriptor> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      writer.Write(value.PresentableName);
      writer.Write(value.Icon != null);
      if (value.Icon != null) IconModel.Write(ctx, writer, value.Icon);
    };
  }

  /// <summary>The modes of continuous testing the frontend offers, and when it triggers.</summary>
  public sealed class RdContinuousTestingProperties : RdBindableBase
  {
    private readonly RdList<RdContinuousTestingModeDescriptor> _AvailableRunModes =
      new RdList<RdContinuousTestingModeDescriptor>(RdContinuousTestingModeDescriptor.Read, RdContinuousTestingModeDescriptor.Write);
    private readonly RdProperty<RdContinuousTestingTriggerMode> _TriggerMode = new RdProperty<RdContinuousTestingTriggerMode>(
      (ctx, reader) => (RdContinuousTestingTriggerMode) reader.ReadInt(), (ctx, writer, value) => writer.Write((int) value));

    public RdContinuousTestingProperties()
    {
      BindableChildren.Add(new KeyValuePair<string, object>("availableRunModes", _AvailableRunModes));
      BindableChildren.Add(new KeyValuePair<string, object>("triggerMode", _TriggerMode));
    }

    public IViewableList<RdContinuousTestingModeDescriptor> AvailableRunModes => _AvailableRunModes;
    public IViewableProperty<RdContinuousTestingTriggerMode> TriggerMode => _TriggerMode;
  }

  /// <summary>The solution's unit test host with the frontend: here its continuous testing properties.</summary>
  public sealed class RdUnitTestHost : RdExtBase
  {
    public RdUnitTestHost() { BindableChildren.Add(new KeyValuePair<string, object>("continuousTestingProperties", ContinuousTestingProperties)); }

    public RdContinuousTestingProperties ContinuousTestingProperties { get; } = new RdContinuousTestingProperties();

    protected override long SerializationHash => 0;
    protected override Action<ISerializers> Register => _ => { };
  }

  public static class SolutionRdUnitTestHostEx
  {
    public static RdUnitTestHost GetRdUnitTestHost(this Solution solution) => solution.GetOrCreateExtension("rdUnitTestHost", () => new RdUnitTestHost());
  }
}

namespace JetBrains.Rider.Model.Notifications
{
  public enum MessageBoxType { Ok, YesNo, YesNoCancel }

  public enum MessageBoxResponse { Ok, Yes, No, Cancel }

  public enum RdNotificationEntryType { INFO, WARN, ERROR }

  public sealed class MessageBoxModel
  {
    public MessageBoxModel(string message, string title, MessageBoxType type)
    {
      Message = message;
      Title = title;
      Type = type;
    }

    public string Message { get; }
    public string Title { get; }
    public MessageBoxType Type { get; }

    public static readonly CtxReadDelegate<MessageBoxModel> Read = (ctx, reader) =>
      new MessageBoxModel(reader.ReadString(), reader.ReadString(), (MessageBoxType) reader.ReadInt());
    public static readonly CtxWriteDelegate<MessageBoxModel> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Message);
      writer.Write(value.Title);
      writer.Write((int) value.Type);
    };
  }

  public sealed class NotificationHyperlink
  {
  }

  public sealed class NotificationModel : IPrintable
  {
    /// <summary>
    /// The hyperlinks argument is ignored here, and Read and Write never carry hyperlinks; a
    /// generated Rd model keeps every constructor argument as a property and serializes it.
    /// </summary>
    public NotificationModel(string title, string body, bool isImportant, RdNotificationEntryType type, List<NotificationHyperlink> hyperlinks)
    {
      Title = title;
      Body = body;
      IsImportant = isImportant;
      Type = type;
    }

    public string Title { get; }
    public string Body { get; }
    public bool IsImportant { get; }
    public RdNotificationEntryType Type { get; }

    public void Print(PrettyPrinter printer) => printer.Print($"{Type} {Title}: {Body}");

    public static readonly CtxReadDelegate<NotificationModel> Read = (ctx, reader) =>
      new NotificationModel(reader.ReadString(), reader.ReadString(), reader.ReadBool(), (RdNotificationEntryType) reader.ReadInt(), new List<NotificationHyperlink>());
    public static readonly CtxWriteDelegate<NotificationModel> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Title);
      writer.Write(value.Body);
      writer.Write(value.IsImportant);
      writer.Write((int) value.Type);
    };
  }

  /// <summary>The frontend's message boxes (a call the frontend answers with the button pressed) and balloons.</summary>
  [ShellComponent]
  public sealed class NotificationsModel : RdExtBase
  {
    private readonly RdSignal<NotificationModel> _Notification = new RdSignal<NotificationModel>(NotificationModel.Read, NotificationModel.Write);

    public NotificationsModel(SolutionModel solutionModel) : this() => solutionModel.AddShellExtension("notificationsModel", this, new NotificationsModel());

    private NotificationsModel()
    {
      MessageBox = new RdCall<MessageBoxModel, MessageBoxResponse>(MessageBoxModel.Read, MessageBoxModel.Write,
        (ctx, reader) => (MessageBoxResponse) reader.ReadInt(), (ctx, writer, value) => writer.Write((int) value));
      BindableChildren.Add(new KeyValuePair<string, object>("messageBox", MessageBox));
      BindableChildren.Add(new KeyValuePair<string, object>("notification", _Notification));
    }

    public RdCall<MessageBoxModel, MessageBoxResponse> MessageBox { get; }
    public ISource<NotificationModel> NotificationReceived => _Notification;
    public void Notification(NotificationModel value) => _Notification.Fire(value);

    protected override long SerializationHash => 0;
    protected override Action<ISerializers> Register => _ => { };
  }
}

namespace JetBrains.Platform.RdFramework.Actions.Backend
{
  /// <summary>Turns the frontend's data constants into the data of the action's context.</summary>
  public interface IRdDataRuleProvider
  {
    IEnumerable<IDataRule> GetDataRules(RdDataConstant constant);
  }

  public static class DataRulesEx
  {
    public static IList<IDataRule> AddRule<T>(this IList<IDataRule> rules, string name, DataConstant<T> constant, T value) where T : class =>
      rules.AddRule(name, constant, _ => value);

    public static IList<IDataRule> AddRule<T>(this IList<IDataRule> rules, string name, DataConstant<T> constant, Func<IDataContext, T> value) where T : class
    {
      rules.Add(new DataRule<T>(constant, value));
      return rules;
    }

    private sealed class DataRule<T> : IDataRule where T : class
    {
      private readonly DataConstant<T> myConstant;
      private readonly Func<IDataContext, T> myValue;

      public DataRule(DataConstant<T> constant, Func<IDataContext, T> value)
      {
        myConstant = constant;
        myValue = value;
      }

      public void Apply(DataContext context) => context.Add(myConstant, myValue(context));
    }
  }

  /// <summary>The data context of an action the frontend invokes: the solution's components, and what the rules make of the
  /// data constants sent.</summary>
  [ShellComponent]
  public class RdDataContextFactory
  {
    private readonly IEnumerable<IRdDataRuleProvider> myProviders;

    public RdDataContextFactory(IEnumerable<IRdDataRuleProvider> providers) { myProviders = providers.ToList(); }

    public DataContext CreateDataContext(ComponentContainer container, params RdDataConstant[] constants)
    {
      var context = new DataContext(container);
      foreach (var rule in constants.SelectMany(constant => myProviders.SelectMany(provider => provider.GetDataRules(constant)))) rule.Apply(context);
      return context;
    }
  }
}

namespace JetBrains.ReSharper.Host.Features.ProjectModel
{
  /// <summary>The solution open.</summary>
  [ShellComponent]
  public class RiderSolutionManager
  {
    private readonly SolutionModel mySolutionModel;

    public RiderSolutionManager(SolutionModel solutionModel) { mySolutionModel = solutionModel; }

    public ISolution CurrentSolution => mySolutionModel.CurrentProjectSolution;
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting
{
  public static class RdUnitTestStatusEx
  {
    public static bool Has(this RdUnitTestStatus status, RdUnitTestStatus flag) => (status & flag) != 0;

    /// <summary>The test's status as the frontend shows it.</summary>
    public static RdUnitTestStatus ToRd(this JetBrains.ReSharper.UnitTestFramework.UnitTestStatus status) =>
      (RdUnitTestStatus) Enum.Parse(typeof(RdUnitTestStatus), status.ToString() == "Inconclusive" ? "Unknown" : status.ToString().Split(',')[0].Trim());
  }

  /// <summary>Whether Rider can cover a test: that of a runtime its coverage measures (.NET or .NET Framework), else in part.</summary>
  public interface IRiderUnitTestCoverageAvailabilityChecker
  {
    JetBrains.ReSharper.UnitTestFramework.HostProviderAvailability GetAvailability(JetBrains.ReSharper.UnitTestFramework.IUnitTestElement element);
  }

  [ShellComponent]
  public class RiderUnitTestCoverageAvailabilityChecker : IRiderUnitTestCoverageAvailabilityChecker
  {
    public JetBrains.ReSharper.UnitTestFramework.HostProviderAvailability GetAvailability(JetBrains.ReSharper.UnitTestFramework.IUnitTestElement element) =>
      element.Id.TargetFrameworkId.IsNetCoreApp || element.Id.TargetFrameworkId.IsNetFramework
        ? JetBrains.ReSharper.UnitTestFramework.HostProviderAvailability.Available
        : JetBrains.ReSharper.UnitTestFramework.HostProviderAvailability.Limited;
  }

  /// <summary>Projects whose output another IDE builds (Unity's projects): where that output is.</summary>
  public interface IRiderAlternateProjectOutputProvider
  {
    ISimpleSignal PathsChanged { get; }
    bool ProjectCanHaveAlternateOutput(IProject project);
    bool TryGetProjectOutputFilePath(IProject project, out FileSystemPath path);
  }

  /// <summary>No project here is built by another IDE.</summary>
  [SolutionComponent]
  public class RiderAlternateProjectOutputProvider : IRiderAlternateProjectOutputProvider
  {
    public RiderAlternateProjectOutputProvider(Lifetime lifetime) { PathsChanged = new SimpleSignal(lifetime, "RiderAlternateProjectOutputProvider.PathsChanged"); }

    public ISimpleSignal PathsChanged { get; }
    public bool ProjectCanHaveAlternateOutput(IProject project) => false;

    public bool TryGetProjectOutputFilePath(IProject project, out FileSystemPath path)
    {
      path = null;
      return false;
    }
  }
}

namespace JetBrains.ReSharper.Host.Features.BackgroundTasks
{
  /// <summary>A task shown in the frontend's status bar while its lifetime lasts.</summary>
  public sealed class RiderBackgroundTaskBuilder
  {
    private RiderBackgroundTaskBuilder() { }

    public string Title { get; private set; }
    public string Header { get; private set; }

    public static RiderBackgroundTaskBuilder Create() => new RiderBackgroundTaskBuilder();
    public RiderBackgroundTaskBuilder WithTitle(string title) { Title = title; return this; }
    public RiderBackgroundTaskBuilder WithHeader(string header) { Header = header; return this; }
    /// <summary>
    /// Returns the builder unchanged, so the task stays cancelable in this stub, unlike Rider's
    /// builder, which records the setting for the task it builds.
    /// </summary>
    public RiderBackgroundTaskBuilder AsNonCancelable() => this;
    /// <summary>
    /// Also ignored here: no indeterminate flag is kept, while Rider's builder records one for the
    /// task.
    /// </summary>
    public RiderBackgroundTaskBuilder AsIndeterminate() => this;

    /// <summary>A task showing what the progress shows.</summary>
    public static RiderBackgroundTaskBuilder FromProgressIndicator(JetBrains.Application.Progress.IProgressIndicatorModel progress) =>
      Create().WithTitle(progress.TaskName).WithHeader(progress.CurrentItemText);
  }

  [ShellComponent]
  public class RiderBackgroundTaskHost
  {
    public RiderBackgroundTaskHost(Lifetime lifetime) { Tasks = new CollectionEvents<string>(lifetime, "RiderBackgroundTaskHost.Tasks"); }

    /// <summary>The tasks shown: title / header.</summary>
    public CollectionEvents<string> Tasks { get; }

    /// <summary>
    /// In this stub the task reaches only the console and Tasks, and it leaves Tasks when the given
    /// lifetime terminates; nothing is shown in the frontend's status bar as it is in Rider.
    /// </summary>
    public void AddNewTask(Lifetime lifetime, RiderBackgroundTaskBuilder task)
    {
      var shown = task.Title + " / " + task.Header;
      Console.WriteLine("Background task: " + shown);
      Tasks.Add(lifetime, shown);
    }
  }
}

namespace JetBrains.ReSharper.Host.Features.Services
{
  /// <summary>A popup centred on the frontend's main window.</summary>
  public sealed class RiderMainWindowCenteredPopupWindowContextStub : JetBrains.Application.UI.PopupLayout.PopupWindowContext
  {
    public static readonly RiderMainWindowCenteredPopupWindowContextStub Instance = new RiderMainWindowCenteredPopupWindowContextStub();
  }
}
