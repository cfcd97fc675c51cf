// Stand-in for the IDE: `Host <solution folder or .sln> [--action <ActionId>]...` loads the plug-ins, opens the solution,
// runs the named actions, closes the solution and exits.
using System;
using System.Collections.Generic;

namespace JetBrains.Host
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      string solutionPath = null;
      var actions = new List<string>();
      for (var i = 0; i < args.Length; i++)
      {
        if (args[i] == "--action" && i + 1 < args.Length) actions.Add(args[++i]);
        else solutionPath = args[i];
      }
      if (solutionPath == null)
      {
        Console.Error.WriteLine("Usage: Host <solution folder or .sln> [--action <ActionId>]...");
        return 1;
      }

      using (var host = new HostEnvironment(HostEnvironment.PluginAssemblies, onCreated: component => Console.WriteLine("Created " + component.GetType().FullName)))
      {
        var solution = host.OpenSolution(solutionPath);
        Console.WriteLine("Opened solution " + solution.SolutionFilePath);
        foreach (var actionId in actions)
        {
          var executed = host.ExecuteAction(actionId);
          Console.WriteLine("Action " + actionId + (executed == null ? ": not found" : executed.Value ? ": executed" : ": disabled"));
        }
        host.CloseSolution();
        Console.WriteLine("Closed solution " + solution.SolutionFilePath);
      }
      return 0;
    }
  }
}
