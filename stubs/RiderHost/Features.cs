// Stand-in for Rider host features the plug-ins' backends use: action groups sent to the frontend (with their actions'
// texts and shortcuts, printed as what reaches it), the solution's toolset (the dotnet and mono the machine has), the
// the build tool (the SDK's MSBuild), the shell's Rd dispatcher (the main thread), and the run configurations' project properties.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.ReSharper.Host.Env
{
  /// <summary>The Rider host's features.</summary>
  [JetBrains.Application.BuildScript.Application.Zones.ZoneDefinition]
  public interface IRiderFeatureZone : JetBrains.Application.BuildScript.Application.Zones.IZone { }
}

namespace JetBrains.Rider.Model
{
  /// <summary>An action as the frontend shows it in a menu.</summary>
  public sealed class ActionDescriptionModel
  {
    public ActionDescriptionModel(string id, string text, string shortcut, IconModel icon = null)
    {
      Id = id;
      Text = text;
      Shortcut = shortcut;
      Icon = icon;
    }

    public string Id { get; }
    public string Text { get; }
    public string Shortcut { get; }
    public IconModel Icon { get; }

    public override string ToString() => Id + (Text == null ? "" : " \"" + Text + "\"") + (Shortcut == null ? "" : " (" + Shortcut + ")");
  }

  public enum RunnableProjectKind { None, DotNetExe, IisExpress, Unity }

  /// <summary>What the run configuration's project is: its kind, target framework, and the browser a web project opens.</summary>
  public sealed class ProjectProperties
  {
    public ProjectProperties(RunnableProjectKind runnableProjectKind, string targetFramework, bool runBrowser, string url)
    {
      RunnableProjectKind = runnableProjectKind;
      TargetFramework = targetFramework;
      RunBrowser = runBrowser;
      Url = url;
    }

    public RunnableProjectKind RunnableProjectKind { get; }
    public string TargetFramework { get; }
    public bool RunBrowser { get; }
    public string Url { get; }

    public override string ToString() => $"{RunnableProjectKind} {TargetFramework}";

    public static readonly JetBrains.Rd.CtxReadDelegate<ProjectProperties> Read = (ctx, reader) =>
      new ProjectProperties((RunnableProjectKind) reader.ReadInt(), reader.ReadString(), reader.ReadBool(), reader.ReadString());

    public static readonly JetBrains.Rd.CtxWriteDelegate<ProjectProperties> Write = (ctx, writer, value) =>
    {
      writer.Write((int) value.RunnableProjectKind);
      writer.Write(value.TargetFramework);
      writer.Write(value.RunBrowser);
      writer.Write(value.Url);
    };
  }
}

namespace JetBrains.IDE.UI
{
  /// <summary>Describes actions for the frontend: those of a group, or those given.</summary>
  public class ActionModelTransformer
  {
    public IReadOnlyList<ActionDescriptionModel> Transform(IActionDefWithId group) => TransformActions(group.Children);

    public IReadOnlyList<ActionDescriptionModel> TransformActions(IEnumerable<IActionDefWithId> actions) => actions.Select(TransformAction).ToList();

    protected virtual ActionDescriptionModel TransformAction(IActionDefWithId actionWithId) =>
      new ActionDescriptionModel(actionWithId.ActionId, actionWithId.Text, actionWithId.DefaultShortcutText);
  }

  /// <summary>A transformer whose subclass changes what some of the actions show.</summary>
  public class ActionModelOverridingTransformer : ActionModelTransformer
  {
    private readonly IconHostBase myIconHost;

    public ActionModelOverridingTransformer(IconHostBase iconHost) { myIconHost = iconHost; }

    protected ActionDescriptionModel Override(IActionDefWithId actionWithId, string text, string shortcut) =>
      new ActionDescriptionModel(actionWithId.ActionId, text ?? actionWithId.Text, shortcut ?? actionWithId.DefaultShortcutText);

    protected ActionDescriptionModel Override(IActionDefWithId actionWithId, string text, string shortcut, JetBrains.UI.Icons.IconId icon) =>
      new ActionDescriptionModel(actionWithId.ActionId, text ?? actionWithId.Text, shortcut ?? actionWithId.DefaultShortcutText, myIconHost.Transform(icon));
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  /// <summary>The action groups whose menus the frontend shows for the backend's controls.</summary>
  public abstract class ActionGroupHost
  {
  }
}

namespace JetBrains.ReSharper.Host.Features.Actions
{
  using JetBrains.IDE.UI;

  /// <summary>Sends action groups to the frontend, by id, with their actions as the transformer describes them.</summary>
  [ShellComponent]
  public class RiderActionGroupHost : JetBrains.IDE.UI.Extensions.ActionGroupHost
  {
    private readonly ActionDefs myActionDefs;
    private readonly SolutionModel mySolutionModel;

    public RiderActionGroupHost(ActionDefs actionDefs, SolutionModel solutionModel)
    {
      myActionDefs = actionDefs;
      mySolutionModel = solutionModel;
    }

    /// <summary>The groups sent, by id.</summary>
    public Dictionary<string, IReadOnlyList<ActionDescriptionModel>> Groups { get; } = new Dictionary<string, IReadOnlyList<ActionDescriptionModel>>();

    public void SendGroupId(string groupId, ActionModelOverridingTransformer transformer)
    {
      var group = myActionDefs.TryGetActionDef(groupId) ?? throw new ArgumentException("No action group " + groupId, nameof(groupId));
      var actions = transformer.Transform(group);
      lock (Groups) Groups[groupId] = actions;
      mySolutionModel.FrontendReceived.Fire($"ActionGroups[{groupId}] = [{string.Join(", ", actions)}]");
    }
  }
}

namespace JetBrains.ReSharper.Host.Features.Components
{
  /// <summary>The dispatcher the shell's Rd models are changed on: the main thread.</summary>
  [ShellComponent]
  public class ShellRdDispatcher
  {
    private readonly IShellLocks myLocks;

    public ShellRdDispatcher(IShellLocks locks) { myLocks = locks; }

    public void Queue(Action action) => myLocks.Dispatcher.BeginInvoke("ShellRdDispatcher", action);
  }
}

namespace JetBrains.ReSharper.Host.Features.Toolset
{
  using JetBrains.ProjectModel;

  public sealed class MonoRuntime
  {
    public MonoRuntime(FileSystemPath exePath) { ExePath = exePath; }

    public FileSystemPath ExePath { get; }
  }

  public sealed class DotNetCoreCli
  {
    public DotNetCoreCli(FileSystemPath exePath) { ExePath = exePath; }

    public FileSystemPath ExePath { get; }
  }

  public sealed class DotNetCoreToolset
  {
    public DotNetCoreToolset(DotNetCoreCli cli) { Cli = cli; }

    public DotNetCoreCli Cli { get; }
  }

  /// <summary>The runtimes and SDK the solution runs with.</summary>
  public interface IRiderSolutionToolset
  {
    MonoRuntime GetMonoRuntime();
    DotNetCoreToolset GetDotNetCoreToolset();
    JetBrains.ProjectModel.BuildTools.IBuildTool GetBuildTool();
  }

  /// <summary>The mono and dotnet found on the PATH (dotnet also where DOTNET_ROOT points, or beside the running runtime).</summary>
  [SolutionComponent]
  public class RiderSolutionToolset : IRiderSolutionToolset
  {
    public MonoRuntime GetMonoRuntime() => Find("mono") is FileSystemPath mono ? new MonoRuntime(mono) : null;

    public DotNetCoreToolset GetDotNetCoreToolset()
    {
      var dotnet = Find("dotnet") ?? new[] { Environment.GetEnvironmentVariable("DOTNET_ROOT"), System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(
          System.IO.Path.GetDirectoryName(typeof(object).Assembly.Location))) }
        .Where(folder => !string.IsNullOrEmpty(folder)).Select(folder => FileSystemPath.Parse(System.IO.Path.Combine(folder, ExeName("dotnet"))))
        .FirstOrDefault(path => path.ExistsFile);
      return dotnet == null ? null : new DotNetCoreToolset(new DotNetCoreCli(dotnet));
    }

    private JetBrains.ProjectModel.BuildTools.IBuildTool myBuildTool;

    /// <summary>The MSBuild of the dotnet found, which builds the projects here, of the version it tells (null without dotnet).</summary>
    public JetBrains.ProjectModel.BuildTools.IBuildTool GetBuildTool()
    {
      if (myBuildTool != null || !(GetDotNetCoreToolset()?.Cli.ExePath is FileSystemPath dotnet)) return myBuildTool;
      var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dotnet.FullPath, "msbuild -version -nologo")
        { RedirectStandardOutput = true, UseShellExecute = false });
      var output = process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0);
      process.WaitForExit();
      return myBuildTool = Version.TryParse(output, out var version) ? new MsBuild(new Version2((uint) version.Major, (uint) version.Minor)) : null;
    }

    private sealed class MsBuild : JetBrains.ProjectModel.BuildTools.IBuildTool
    {
      public MsBuild(Version2 version) { Version = version; }

      public Version2 Version { get; }
    }

    private static string ExeName(string name) => PlatformUtil.IsRunningUnderWindows ? name + ".exe" : name;

    private static FileSystemPath Find(string name) =>
      (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator).Where(folder => folder.Length > 0)
      .Select(folder => FileSystemPath.Parse(System.IO.Path.Combine(folder, ExeName(name)))).FirstOrDefault(path => path.ExistsFile);
  }
}

namespace JetBrains.ProjectModel.BuildTools
{
  /// <summary>The tool that builds the solution's projects.</summary>
  public interface IBuildTool
  {
    Version2 Version { get; }
  }
}

namespace JetBrains.ReSharper.Host.Features.Services
{
  /// <summary>Where the frontend shows a popup: under the component it anchors to.</summary>
  public sealed class RiderFrontendComponentPopupWindowContext : JetBrains.Application.UI.PopupLayout.PopupWindowContext
  {
    public RiderFrontendComponentPopupWindowContext(string componentAnchorId) { ComponentAnchorId = componentAnchorId; }

    public string ComponentAnchorId { get; }
  }
}
