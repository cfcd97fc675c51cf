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

    /// <returns>the files chosen, none when cancelled</returns>
    IReadOnlyList<FileSystemPath> OpenFiles(string title, ChooseFileType fileTypes);
  }

  /// <summary>The kinds of files a dialog offers, by their extensions.</summary>
  public sealed class ChooseFileType
  {
    private ChooseFileType(string[] extensions, string name)
    {
      Extensions = extensions;
      Name = name;
    }

    public string[] Extensions { get; }
    public string Name { get; }

    public static ChooseFileType Add(string[] extensions, string name) => new ChooseFileType(extensions, name);
    public static ChooseFileType Add(string extension, string name) => new ChooseFileType(new[] { extension }, name);
  }

  /// <summary>The dialogs as a user who takes what they propose: a file is saved in the host's Documents folder.</summary>
  [ShellComponent]
  public class CommonFileDialogs : ICommonFileDialogs
  {
    private readonly HostInfo myHostInfo;

    public CommonFileDialogs(HostInfo hostInfo) { myHostInfo = hostInfo; }

    public FileSystemPath SaveFile(string title, string proposedFileName)
    {
      var path = myHostInfo.HostFolder / "Documents" / proposedFileName;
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
