// Stand-in for the platform's project model: a solution opened from a .sln or .slnx (or the folder holding one), its
// projects as it lists them, and each project's files: those under its folder, bin and obj left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application.Components;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class)]
  public class SolutionComponentAttribute : Attribute { }

  public interface ISolution : JetBrains.Application.changes.IChangeProvider, IProjectCollection
  {
    string Name { get; }
    FileSystemPath SolutionFilePath { get; }
    FileSystemPath SolutionDirectory { get; }
    T GetComponent<T>() where T : class;
  }

  public static class SolutionComponentsEx
  {
    public static T TryGetComponent<T>(this ISolution solution) where T : class => ((Solution) solution).Container.TryGetComponent<T>();
  }

  public interface IProjectCollection
  {
    IEnumerable<IProject> GetAllProjects();
  }

  public interface IProjectElement { }

  public interface IProject : IProjectElement
  {
    string Name { get; }
    FileSystemPath ProjectFileLocation { get; }
    /// <summary>The frameworks the project builds for (its TargetFramework or TargetFrameworks).</summary>
    IReadOnlyList<TargetFrameworkId> TargetFrameworkIds { get; }
    IEnumerable<IProjectFile> GetAllProjectFiles();
  }

  public interface IProjectFile
  {
    FileSystemPath Location { get; }
    IProject GetProject();
  }

  public static class SolutionEx
  {
    public static Lifetime GetLifetime(this ISolution solution) => ((Solution) solution).Container.Lifetime;

    public static IEnumerable<T> GetComponents<T>(this ISolution solution) where T : class => ((Solution) solution).Container.GetComponents<T>();

    public static ISolution GetSolution(this IProject project) => ((Solution.Project) project).Solution;

    /// <summary>The project's AssemblyName, else its name.</summary>
    public static string GetOutputAssemblyName(this IProject project, TargetFrameworkId targetFrameworkId) =>
      Regex.Match(File.ReadAllText(project.ProjectFileLocation.FullPath), "<AssemblyName>([^<]+)</AssemblyName>") is var match && match.Success
        ? match.Groups[1].Value : project.Name;

    /// <summary>The projects the project references (its ProjectReference items, found in the solution).</summary>
    public static ICollection<IProject> GetReferencedProjects(this IProject project, TargetFrameworkId targetFrameworkId)
    {
      var solution = ((Solution.Project) project).Solution;
      // The targetFrameworkId argument is ignored here. Only ProjectReference items whose Include
      // attribute follows the tag directly in the raw project file are found, whereas the platform
      // reads references from the evaluated project for the given framework.
      return Regex.Matches(File.ReadAllText(project.ProjectFileLocation.FullPath), "<ProjectReference\\s+Include=\"([^\"]+)\"").Cast<Match>()
        .Select(match => Path.GetFullPath(Path.Combine(project.ProjectFileLocation.Directory.FullPath, match.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar))))
        .Select(path => solution.GetAllProjects().FirstOrDefault(p => p.ProjectFileLocation.FullPath == path)).Where(p => p != null).ToList();
    }

    /// <summary>
    /// The path built below is always bin/Debug/&lt;moniker&gt;/&lt;assembly&gt;.dll under the
    /// project folder. Any configuration or OutputPath the project sets is not read, unlike in the
    /// platform, which takes them from the evaluated project.
    /// </summary>
    public static FileSystemPath GetOutputDirectory(this IProject project, TargetFrameworkId targetFrameworkId) =>
      project.GetOutputFilePath(targetFrameworkId).Directory;

    /// <summary>Where a Debug build puts the project's assembly for the framework.</summary>
    public static FileSystemPath GetOutputFilePath(this IProject project, TargetFrameworkId targetFrameworkId) =>
      project.ProjectFileLocation.Directory / "bin" / "Debug" / ((Solution.Project) project).Moniker(targetFrameworkId) /
      (project.GetOutputAssemblyName(targetFrameworkId) + ".dll");
  }

  public sealed class Solution : ISolution
  {
    private readonly List<IProject> myProjects;

    private Solution(FileSystemPath solutionFilePath, ComponentContainer container)
    {
      SolutionFilePath = solutionFilePath;
      Container = container;
      var text = File.ReadAllText(solutionFilePath.FullPath);
      // a .slnx lists its projects as <Project Path="..."/>, in <Folder>s or not
      myProjects = (solutionFilePath.ExtensionNoDot == "slnx"
          ? System.Xml.Linq.XDocument.Parse(text).Descendants("Project").Select(project => (string) project.Attribute("Path"))
          : Regex.Matches(text, "^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*)\"", RegexOptions.Multiline).Cast<Match>().Select(match => match.Groups[2].Value))
        .Select(path => SolutionDirectory.Combine(path.Replace('\\', Path.DirectorySeparatorChar)))
        .Where(path => path.ExistsFile)
        .Select(path => (IProject) new Project(path, this))
        .ToList();
    }

    /// <summary>Opens the .sln or .slnx at the path, or the one in the folder at the path.</summary>
    public static Solution Open(string path, ComponentContainer container)
    {
      var location = FileSystemPath.Parse(path);
      if (location.ExistsDirectory)
        location = FileSystemPath.Parse(Directory.GetFiles(location.FullPath, "*.sln").Concat(Directory.GetFiles(location.FullPath, "*.slnx")).OrderBy(f => f).FirstOrDefault()
                                        ?? throw new FileNotFoundException("No .sln or .slnx in " + location));
      return new Solution(location, container);
    }

    public ComponentContainer Container { get; }
    public string Name => SolutionFilePath.NameWithoutExtension;
    public FileSystemPath SolutionFilePath { get; }
    public FileSystemPath SolutionDirectory => SolutionFilePath.Directory;
    public IEnumerable<IProject> GetAllProjects() => myProjects;
    public T GetComponent<T>() where T : class => Container.GetComponent<T>();

    internal sealed class Project : IProject
    {
      private readonly List<IProjectFile> myFiles;
      private readonly string[] myMonikers;

      public Project(FileSystemPath projectFileLocation, Solution solution)
      {
        Solution = solution;
        ProjectFileLocation = projectFileLocation;
        var folder = projectFileLocation.Directory.FullPath;
        myFiles = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
          .Where(file => !IsOutput(folder, file) && file != projectFileLocation.FullPath)
          .Select(file => (IProjectFile) new ProjectFile(FileSystemPath.Parse(file), this))
          .ToList();
        // Only a literal TargetFramework or TargetFrameworks element in the file is matched.
        // Frameworks set through properties, conditions or imported files are not seen, as they
        // would be by MSBuild evaluation.
        var frameworks = Regex.Match(File.ReadAllText(projectFileLocation.FullPath), "<TargetFrameworks?>([^<]+)</TargetFrameworks?>");
        myMonikers = frameworks.Success ? frameworks.Groups[1].Value.Split(';').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray() : new string[0];
        TargetFrameworkIds = myMonikers.Select(TargetFrameworkId.Create).ToList();
      }

      public string Name => ProjectFileLocation.NameWithoutExtension;
      public Solution Solution { get; }
      public FileSystemPath ProjectFileLocation { get; }
      public IReadOnlyList<TargetFrameworkId> TargetFrameworkIds { get; }
      public IEnumerable<IProjectFile> GetAllProjectFiles() => myFiles;
      /// <summary>
      /// A framework the project does not list falls back to its first one: asking for net6.0 of a
      /// project with net8.0;net48 gives net8.0.
      /// </summary>
      public string Moniker(TargetFrameworkId id) => myMonikers.FirstOrDefault(m => TargetFrameworkId.Create(m).Equals(id)) ?? myMonikers.FirstOrDefault();
      public override string ToString() => Name;

      private static bool IsOutput(string folder, string file)
      {
        var first = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)[0];
        return first == "bin" || first == "obj";
      }
    }

    private sealed class ProjectFile : IProjectFile
    {
      private readonly IProject myProject;

      public ProjectFile(FileSystemPath location, IProject project)
      {
        Location = location;
        myProject = project;
      }

      public FileSystemPath Location { get; }
      public IProject GetProject() => myProject;
    }
  }
}

namespace JetBrains.ProjectModel.DataContext
{
  public static class ProjectModelDataConstants
  {
    public static readonly JetBrains.Application.DataContext.DataConstant<ISolution> SOLUTION =
      new JetBrains.Application.DataContext.DataConstant<ISolution>("SOLUTION");
  }

  public static class SolutionDataContextEx
  {
    /// <summary>A data context holding the solution (what settings bound to the solution's context read).</summary>
    public static JetBrains.Application.DataContext.IDataContext ToDataContext(this ISolution solution) =>
      new JetBrains.Application.DataContext.DataContext().Add(ProjectModelDataConstants.SOLUTION, solution);
  }
}

namespace JetBrains.ProjectModel.Interfaces
{
  using JetBrains.DataFlow;
  using JetBrains.Util.Dotnet.TargetFrameworkIds;

  /// <summary>The target framework the editor shows each project's code for: its first one.</summary>
  [SolutionComponent]
  public class ProjectContext
  {
    public ProjectContext(JetBrains.Lifetimes.Lifetime lifetime) { ContextChanged = new Signal<Search.ProjectSearchDescriptor>(lifetime, "ProjectContext.ContextChanged"); }

    /// <summary>Fires with the project whose context (framework) the user changed.</summary>
    public ISignal<Search.ProjectSearchDescriptor> ContextChanged { get; }

    public TargetFrameworkId GetCurrentTargetFrameworkId(IProject project) => project.TargetFrameworkIds.FirstOrDefault();
  }
}

namespace JetBrains.ProjectModel.Search
{
  /// <summary>What finds a project: its file.</summary>
  public sealed class ProjectSearchDescriptor
  {
    public ProjectSearchDescriptor(IProject project) { ProjectFileLocation = project.ProjectFileLocation; }

    public JetBrains.Util.FileSystemPath ProjectFileLocation { get; }
  }

  public interface IBackendProjectModelLocator
  {
    IProject TryFindProject(ProjectSearchDescriptor descriptor);
  }

  [SolutionComponent]
  public class BackendProjectModelLocator : IBackendProjectModelLocator
  {
    private readonly ISolution mySolution;

    public BackendProjectModelLocator(ISolution solution) { mySolution = solution; }

    public IProject TryFindProject(ProjectSearchDescriptor descriptor) =>
      mySolution.GetAllProjects().FirstOrDefault(project => project.ProjectFileLocation == descriptor.ProjectFileLocation);
  }
}
