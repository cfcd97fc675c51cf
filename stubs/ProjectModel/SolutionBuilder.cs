// Stand-in for the platform's solution builder (JetBrains.ProjectModel.Features.SolutionBuilders): a build request of
// projects that really builds them (dotnet build, one project after the other) and tells each project's state; the
// solution's load tasks; project model changes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Features.SolutionBuilders
{
  public enum BuildRunState { QUEUED, RUNNING, FINISHED }
  public enum BuildSessionTarget { Build, Rebuild }
  public enum SolutionBuilderRequestSilentMode { Default, Silent }

  public static class BuildSessionTargetEx
  {
    /// <summary>Whether the target builds (rather than cleans).</summary>
    public static bool IsBuilding(this BuildSessionTarget target) => target == BuildSessionTarget.Build || target == BuildSessionTarget.Rebuild;
  }

  public class SolutionBuilderRequestAdvancedSettings
  {
    public SolutionBuilderRequestAdvancedSettings() { }

    /// <summary>A request to build with this version of the build tool.</summary>
    public SolutionBuilderRequestAdvancedSettings(Version2 buildToolVersion, bool isRestoreRequired)
    {
      BuildToolVersion = buildToolVersion;
      IsRestoreRequired = isRestoreRequired;
    }

    public Version2 BuildToolVersion { get; }
    public bool IsRestoreRequired { get; }
  }

  public abstract class BuildRequestBase
  {
    public IProperty<bool> HasErrors { get; } = new Property<bool>(Lifetime.Eternal, "HasErrors");
    public IProperty<bool> HasCancelled { get; } = new Property<bool>(Lifetime.Eternal, "HasCancelled");
  }

  /// <summary>The build of one project within a request.</summary>
  public sealed class SessionProjectBuildRequest : BuildRequestBase
  {
    public SessionProjectBuildRequest(IProject project) { Project = project; }

    public IProject Project { get; }
    public IProperty<BuildRunState> State { get; } = new Property<BuildRunState>(Lifetime.Eternal, "State", BuildRunState.QUEUED);
  }

  public sealed class SolutionBuilderRequest : BuildRequestBase
  {
    private readonly LifetimeDefinition myLifetime;
    private readonly TaskCompletionSource<bool> myFinished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    public SolutionBuilderRequest(Lifetime lifetime, BuildSessionTarget target, IEnumerable<IProject> projects)
    {
      myLifetime = Lifetime.Define(lifetime, "SolutionBuilderRequest");
      Target = target;
      Projects = new ListEvents<SessionProjectBuildRequest>(myLifetime.Lifetime, "Projects");
      foreach (var project in projects) Projects.Add(new SessionProjectBuildRequest(project));
    }

    public BuildSessionTarget Target { get; }
    public BuildSessionTarget BuildSessionTarget => Target;
    /// <summary>Whether the builder skipped the request (never here: each request builds).</summary>
    public IProperty<bool> Skipped { get; } = new Property<bool>(Lifetime.Eternal, "Skipped");
    public Guid RequestId { get; } = Guid.NewGuid();
    public ListEvents<SessionProjectBuildRequest> Projects { get; }
    public Lifetime Lifetime => myLifetime.Lifetime;
    public Task Finished => myFinished.Task;

    /// <summary>Runs the action once the build has finished (now, if it has).</summary>
    public void ContinueWith(Lifetime lifetime, Action<SolutionBuilderRequest> action) =>
      myFinished.Task.ContinueWith(_ => { if (lifetime.IsAlive) action(this); }, TaskScheduler.Default);

    public void Abort()
    {
      HasCancelled.Value = true;
      myLifetime.Terminate();
    }

    internal void Finish()
    {
      HasErrors.Value = Projects.Any(p => p.HasErrors.Value);
      myFinished.TrySetResult(true);
    }
  }

  public interface ISolutionBuilder
  {
    IProperty<SolutionBuilderRequest> RunningRequest { get; }
    SolutionBuilderRequest TryGetCurrentRunningRequest();
    SolutionBuilderRequest CreateBuildRequest(BuildSessionTarget target, IProject[] projects, SolutionBuilderRequestSilentMode silentMode,
      SolutionBuilderRequestAdvancedSettings advancedSettings);
    void ExecuteBuildRequest(SolutionBuilderRequest request);
  }

  [SolutionComponent]
  public class SolutionBuilder : ISolutionBuilder
  {
    private readonly Lifetime myLifetime;
    private readonly ISolution mySolution;
    private readonly ILogger myLogger;

    public SolutionBuilder(Lifetime lifetime, ISolution solution, ILogger logger)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myLogger = logger;
      RunningRequest = new Property<SolutionBuilderRequest>(lifetime, "SolutionBuilder.RunningRequest");
    }

    public IProperty<SolutionBuilderRequest> RunningRequest { get; }

    public SolutionBuilderRequest TryGetCurrentRunningRequest() => RunningRequest.Value;

    /// <param name="projects">the projects to build; null for the whole solution</param>
    public SolutionBuilderRequest CreateBuildRequest(BuildSessionTarget target, IProject[] projects, SolutionBuilderRequestSilentMode silentMode,
      SolutionBuilderRequestAdvancedSettings advancedSettings) =>
      new SolutionBuilderRequest(myLifetime, target, projects ?? mySolution.GetAllProjects().ToArray());

    /// <summary>Builds the request's projects on a thread of its own, one after the other.</summary>
    public void ExecuteBuildRequest(SolutionBuilderRequest request)
    {
      lock (this)
      {
        if (RunningRequest.Value != null) throw new InvalidOperationException("A build is running");
        RunningRequest.Value = request;
      }
      Task.Run(() =>
      {
        foreach (var projectRequest in request.Projects.ToList())
        {
          if (request.Lifetime.IsNotAlive) { projectRequest.HasCancelled.Value = true; continue; }
          projectRequest.State.Value = BuildRunState.RUNNING;
          projectRequest.HasErrors.Value = !Build(projectRequest.Project, request.Target);
          projectRequest.State.Value = BuildRunState.FINISHED;
        }
        lock (this) RunningRequest.Value = null;
        request.Finish();
      });
    }

    private bool Build(IProject project, BuildSessionTarget target)
    {
      // Each project gets its own dotnet build process, in the request's list order, not sorted by
      // references. The request's BuildToolVersion and IsRestoreRequired are not passed on, and
      // Rebuild only adds --no-incremental.
      var process = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project.ProjectFileLocation.FullPath}\" -nologo" + (target == BuildSessionTarget.Rebuild ? " --no-incremental" : ""))
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
      var errors = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      if (process.ExitCode != 0) myLogger.Warn("Build of " + project.Name + " failed:\n" + output + errors.Result);
      return process.ExitCode == 0;
    }
  }
}

namespace JetBrains.ProjectModel.Tasks
{
  public enum SolutionLoadTaskKinds { Done, AfterDone, PrioritizedDone, SolutionDependentComponentsInstantiated }

  public sealed class SolutionLoadTask
  {
    public SolutionLoadTask(string name, SolutionLoadTaskKinds kind, Action action)
    {
      Name = name;
      Kind = kind;
      Action = action;
    }

    public string Name { get; }
    public SolutionLoadTaskKinds Kind { get; }
    public Action Action { get; }
  }

  public interface ISolutionLoadTasksScheduler
  {
    void EnqueueTask(SolutionLoadTask task);
  }

  /// <summary>The solution here is loaded once its components are made: the tasks run on the main thread, in their kinds' order.</summary>
  [SolutionComponent]
  public class SolutionLoadTasksScheduler : ISolutionLoadTasksScheduler
  {
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;

    public SolutionLoadTasksScheduler(Lifetime lifetime, IShellLocks locks)
    {
      myLifetime = lifetime;
      myLocks = locks;
    }

    /// <summary>
    /// The task's Kind is not read here, though the platform uses it to order load tasks. Each task
    /// is handed to the dispatcher as it comes, under the scheduler's lifetime.
    /// </summary>
    public void EnqueueTask(SolutionLoadTask task) => myLocks.Dispatcher.BeginInvoke(myLifetime, task.Name, task.Action);
  }
}

namespace JetBrains.ProjectModel
{
  /// <summary>A change of the project model (a project added, its properties or frameworks changed).</summary>
  public class ProjectModelChange
  {
    public virtual void Accept(RecursiveProjectModelChangeDeltaVisitor visitor) => visitor.VisitDelta(this);

    public bool IsRemoved { get; set; }
    public bool IsOpeningSolution { get; set; }
    public bool IsClosingSolution { get; set; }
    public object ProjectModelElement { get; set; }
    public bool IsAdded { get; set; }
    public bool IsPropertiesChanged { get; set; }
    public bool IsMovedIn { get; set; }
    public bool IsTargetFrameworkChanged { get; set; }
    public List<ProjectModelChange> Children { get; } = new List<ProjectModelChange>();
  }

  /// <summary>A change of a project or of an item in it.</summary>
  public sealed class ProjectItemChange : ProjectModelChange
  {
    public IProjectElement ProjectItem => ProjectModelElement as IProjectElement;

    public override void Accept(RecursiveProjectModelChangeDeltaVisitor visitor) => visitor.VisitItemDelta(this);
  }

  public sealed class AssemblyChange : ProjectModelChange { }
  public sealed class AssemblyFileChange : ProjectModelChange { }
  public sealed class ProjectSdkReferenceChange : ProjectModelChange { }
  public sealed class ProjectReferenceChange : ProjectModelChange { }

  /// <summary>Visits a change and the changes below it, each by its kind.</summary>
  public abstract class RecursiveProjectModelChangeDeltaVisitor
  {
    public virtual void VisitDelta(ProjectModelChange change)
    {
      foreach (var child in change.Children) child.Accept(this);
    }

    public virtual void VisitItemDelta(ProjectItemChange change) => VisitDelta(change);
    public virtual void VisitAssemblyDelta(AssemblyChange assemblyChange) => VisitDelta(assemblyChange);
    public virtual void VisitAssemblyFileDelta(AssemblyFileChange change) => VisitDelta(change);
    public virtual void VisitSdkReferenceDelta(ProjectSdkReferenceChange projectSdkReferenceChange) => VisitDelta(projectSdkReferenceChange);
    public virtual void VisitProjectReferenceDelta(ProjectReferenceChange change) => VisitDelta(change);
  }

  public static class RecursiveProjectModelChangeDeltaVisitorEx
  {
    public static void VisitDeltasRecursively(this ProjectModelChange change, Action<ProjectModelChange> visit)
    {
      visit(change);
      foreach (var child in change.Children) VisitDeltasRecursively(child, visit);
    }
  }

  public static class ProjectEx
  {
    /// <summary>
    /// This stub checks only that the project file exists on disk, whereas the platform's IsValid
    /// tells whether the element is still part of the live project model.
    /// </summary>
    public static bool IsValid(this IProject project) => project.ProjectFileLocation.ExistsFile;
    public static bool IsValid(this IProjectFile file) => file.Location.ExistsFile;

    /// <summary>Whether the project builds a Windows Store (UWP) app.</summary>
    public static bool IsWindows10UniversalProject(this IProject project) =>
      System.IO.File.ReadAllText(project.ProjectFileLocation.FullPath).Contains("<TargetPlatformIdentifier>UAP</TargetPlatformIdentifier>");
    /// <summary>
    /// Fixed to true in this stub; the platform gives false for projects the user does not see in
    /// the solution view.
    /// </summary>
    public static bool IsProjectFromUserView(this IProject project) => true;

    /// <summary>The project's file: what identifies it across sessions.</summary>
    public static string GetPersistentID(this IProjectElement project) => ((IProject) project).ProjectFileLocation.FullPath;

    /// <summary>An SDK-style web project (Microsoft.NET.Sdk.Web).</summary>
    public static bool IsWebProject(this IProject project) => System.IO.File.ReadAllText(project.ProjectFileLocation.FullPath).Contains("Microsoft.NET.Sdk.Web");

    /// <summary>A classic ASP.NET web application (its project type guid).</summary>
    public static bool IsWebApplication(this IProject project) =>
      System.IO.File.ReadAllText(project.ProjectFileLocation.FullPath).IndexOf("349c5851-65df-11da-9384-00065b846f21", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The project's assembly for each framework it builds for.</summary>
    public static IEnumerable<FileSystemPath> GetOutputFilePaths(this IProject project) =>
      project.TargetFrameworkIds.Select(project.GetOutputFilePath);
  }
}
