/*
 * Reads the solution path from a /Path:: argument, optionally launches a debugger first, then
 * prints the path and hands it to environment analysis.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      if (args.Any(x => x.Equals("/AttachDebugger::True", StringComparison.OrdinalIgnoreCase)))
      {
        System.Diagnostics.Debugger.Launch();
      }

      // Single throws unless exactly one argument starts with /Path:: in any case; the prefix is
      // then cut by its length, so /path::C:\a.sln gives C:\a.sln.
      var solutionPath = args.Single(x => x.StartsWith("/Path::", StringComparison.OrdinalIgnoreCase))
        .Remove(0, "/Path::".Length);

      Console.WriteLine("Path: " + solutionPath);
      global::JetBrains.ReSharper.Host.Features.EnvironmentAnalysis.EnvironmentAnalyzer.Analyze(solutionPath, null);
    }
  }
}
