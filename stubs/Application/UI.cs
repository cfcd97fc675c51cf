// Stand-in for the platform's UI services that the plug-ins' pages are given: the help system (opens the product's
// help page of a keyword), the window branding, the file dialogs, and the product configurations (internal mode when
// the IDE was started with /internal).
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.UI.Help
{
  [ShellComponent]
  public class HelpSystem
  {
    public void ShowHelp(string keyword) => Console.WriteLine("Help: " + keyword);
  }
}

namespace JetBrains.Application.BuildScript.Application
{
  public interface IWindowBranding
  {
    string ProductDisplayName { get; }
  }

  [ShellComponent]
  public class WindowBranding : IWindowBranding
  {
    public WindowBranding(HostInfo hostInfo) { ProductDisplayName = hostInfo.ProductName; }

    public string ProductDisplayName { get; }
  }
}

namespace JetBrains.Application.UI.Controls.FileSystem
{
  using JetBrains.Util;

  public interface ICommonFileDialogs
  {
    /// <returns>the file chosen, or null when cancelled</returns>
    FileSystemPath SaveFile(string title, string proposedFileName);

    /// <returns>the file chosen, or null when cancelled</returns>
    FileSystemPath BrowseForSaveFile(string title, ChooseFileType fileTypes = null, FileSystemPath initialDirectory = null, string fileName = null);

    /// <returns>the files chosen, none when cancelled</returns>
    IReadOnlyList<FileSystemPath> OpenFiles(string title, ChooseFileType fileTypes);
  }

  /// <summary>The kinds of file a dialog offers: extensions and description.</summary>
  public sealed class ChooseFileType
  {
    private ChooseFileType(string[] extensions, string description)
    {
      Extensions = extensions;
      Description = description;
    }

    public string[] Extensions { get; }
    public string Extension => Extensions[0];
    public string Description { get; }

    public static ChooseFileType Add(string extension, string description) => new ChooseFileType(new[] { extension }, description);
    public static ChooseFileType Add(string[] extensions, string description) => new ChooseFileType(extensions, description);
  }

  public static class CommonFileDialogsEx
  {
    public static FileSystemPath BrowseForSaveFile(this ICommonFileDialogs dialogs, string title, ChooseFileType fileTypes, FileSystemPath directory, string name) =>
      dialogs.BrowseForSaveFile(title, fileTypes, initialDirectory: directory, fileName: name);
  }

  /// <summary>The dialogs as a user who takes what they propose: a file is saved in the host's Documents folder.</summary>
  [ShellComponent]
  public class CommonFileDialogs : ICommonFileDialogs
  {
    private readonly HostInfo myHostInfo;

    public CommonFileDialogs(HostInfo hostInfo) { myHostInfo = hostInfo; }

    /// <summary>The host's Documents folder, made when first proposed.</summary>
    private FileSystemPath Documents => FileSystemPath.Parse(System.IO.Directory.CreateDirectory((myHostInfo.HostFolder / "Documents").FullPath).FullName);

    public FileSystemPath SaveFile(string title, string proposedFileName)
    {
      var path = Documents / proposedFileName;
      Console.WriteLine(title + ": save as " + path);
      return path;
    }

    /// <summary>The file proposed: the name (else "untitled"; with the type's extension if it has none) in the folder (else the
    /// Documents one).</summary>
    public FileSystemPath BrowseForSaveFile(string title, ChooseFileType fileTypes = null, FileSystemPath initialDirectory = null, string fileName = null)
    {
      var folder = initialDirectory == null || initialDirectory.IsEmpty ? Documents : initialDirectory;
      var name = string.IsNullOrEmpty(fileName) ? "untitled" : fileName;
      var path = folder / (System.IO.Path.HasExtension(name) ? name : name + fileTypes?.Extension);
      Console.WriteLine(title + ": save as " + path);
      return path;
    }

    /// <summary>The files the user picks in an open dialog (none unless the one who plays the user says otherwise).</summary>
    public static Func<string, ChooseFileType, IReadOnlyList<FileSystemPath>> OpenFilesAnswer { get; set; } = (title, types) => new FileSystemPath[0];

    public IReadOnlyList<FileSystemPath> OpenFiles(string title, ChooseFileType fileTypes)
    {
      var files = OpenFilesAnswer(title, fileTypes).Where(file => fileTypes.Extensions.Any(extension => file.FullPath.EndsWith(extension, StringComparison.OrdinalIgnoreCase))).ToList();
      Console.WriteLine(title + " (" + string.Join(", ", fileTypes.Extensions) + "): " + (files.Count == 0 ? "cancelled" : string.Join(", ", files)));
      return files;
    }
  }
}

namespace JetBrains.Application.Environment.RunsProducts
{
  [ShellComponent]
  public class ProductConfigurations
  {
    internal bool IsInternal { get; } = System.Environment.GetCommandLineArgs().Contains("/internal", StringComparer.OrdinalIgnoreCase);
  }
}

namespace JetBrains.Application.Environment.Helpers
{
  using JetBrains.Application.Environment.RunsProducts;

  public static class ProductConfigurationsEx
  {
    public static bool IsInternalMode(this ProductConfigurations configurations) => configurations.IsInternal;
  }
}
