using System.Diagnostics;
using System.Reflection;

namespace Tests
{
  /// <summary>Runs a built .NET program as its user would, and gives its exit code and output.</summary>
  public static class ProgramRun
  {
    public static (int ExitCode, string Output) Run(Assembly program, string arguments)
    {
      // The assembly path is quoted so that spaces in it survive.
      var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{program.Location}\" {arguments}")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
      // Stderr is read asynchronously so the child cannot block on a full pipe. The output comes
      // first, then the errors.
      var errors = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return (process.ExitCode, output + errors.Result);
    }
  }
}
