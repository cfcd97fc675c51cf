// Stand-in for the platform's UI services that the plug-ins' pages are given: the help system (opens the product's
// help page of a keyword), the window branding, the file dialogs, and the product configurations (internal mode when
// the IDE was started with /internal).
using System;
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
