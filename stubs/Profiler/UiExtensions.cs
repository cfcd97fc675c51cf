// Stand-in for the profiler UI's helpers (JetBrains.Profiler.UiExtensions): the name to show for a process.
using System.IO;
using System.Linq;

namespace JetBrains.Profiler.UiExtensions
{
  public static class ProcessInfoHelpers
  {
    /// <summary>For a `dotnet` process, the application it runs (its first .dll argument); else the process's name.</summary>
    public static string GetPresentableName(this string processName, string commandLine)
    {
      var application = commandLine.Split(' ').Select(argument => argument.Trim('"')).FirstOrDefault(argument => argument.EndsWith(".dll"));
      return application != null ? Path.GetFileNameWithoutExtension(application) : processName;
    }

    public static string GetPresentableName(this JetBrains.Profiler.Host.ProcessInfo process) => process.ProcessName.GetPresentableName(process.CommandLine);
  }
}
