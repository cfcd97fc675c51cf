// Stand-in for the platform's project model: a solution opened from a .sln (or the folder holding one), its projects as
// the .sln lists them, and each project's files: those under its folder, bin and obj left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class)]
  public class SolutionComponentAttribute : Attribute { }

  public interface ISolution
  {
    FileSystemPath SolutionFilePath { get; }
    FileSystemPath SolutionDirectory { get; }
    IEnumerable<IProject> GetAllProjects();
    T GetComponent<T>() where T : class;
  }

  public interface IProject
  {
    IEnumerable<IProjectFile> GetAllProjectFiles();
  }

  public interface IProjectFile
  {
    FileSystemPath Location { get; }
  }

  public sealed class Solution : ISolution
  {
    private readonly List<IProject> myProjects;

    private Solution(FileSystemPath solutionFilePath, ComponentContainer container)
    {
      SolutionFilePath = solutionFilePath;
      Container = container;
      var text = File.ReadAllText(solutionFilePath.FullPath);
      myProjects = Regex.Matches(text, "^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*)\"", RegexOptions.Multiline)
        .Cast<Match>()
        .Select(match => SolutionDirectory.Combine(match.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar)))
        .Where(path => path.ExistsFile)
        .Select(path => (IProject) new Project(path))
        .ToList();
    }

    /// <summary>Opens the .sln at the path, or the one in the folder at the path.</summary>
    public static Solution Open(string path, ComponentContainer container)
    {
      var location = FileSystemPath.Parse(path);
      if (location.ExistsDirectory)
        location = FileSystemPath.Parse(Directory.GetFiles(location.FullPath, "*.sln").OrderBy(f => f).FirstOrDefault()
                                        ?? throw new FileNotFoundException("No .sln in " + location));
      return new Solution(location, container);
    }

    public ComponentContainer Container { get; }
    public FileSystemPath SolutionFilePath { get; }
    public FileSystemPath SolutionDirectory => SolutionFilePath.Directory;
    public IEnumerable<IProject> GetAllProjects() => myProjects;
    public T GetComponent<T>() where T : class => Container.GetComponent<T>();

    private sealed class Project : IProject
    {
      private readonly List<IProjectFile> myFiles;

      public Project(FileSystemPath projectFileLocation)
      {
        var folder = projectFileLocation.Directory.FullPath;
        myFiles = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
          .Where(file => !IsOutput(folder, file) && file != projectFileLocation.FullPath)
          .Select(file => (IProjectFile) new ProjectFile(FileSystemPath.Parse(file)))
          .ToList();
      }

      public IEnumerable<IProjectFile> GetAllProjectFiles() => myFiles;

      private static bool IsOutput(string folder, string file)
      {
        var first = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)[0];
        return first == "bin" || first == "obj";
      }
    }

    private sealed class ProjectFile : IProjectFile
    {
      public ProjectFile(FileSystemPath location) { Location = location; }

      public FileSystemPath Location { get; }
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
