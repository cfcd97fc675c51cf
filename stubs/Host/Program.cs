// Stand-in for the IDE: `Host <solution folder, .sln or .slnx> [--action <ActionId>]... [--options-page <PageId>]... [/internal]`
// loads the plug-ins, opens the solution, runs the named actions (and waits for the unit test launches they start),
// prints the named options pages' controls with their values, closes the solution and exits; meanwhile it prints what
// the backend sets or fires on the frontend's models.
using System;
using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.Lifetimes;
using JetBrains.Rd.Util;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Rider.Model;

namespace JetBrains.Host
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      string solutionPath = null;
      var actions = new List<string>();
      var optionsPages = new List<string>();
      for (var i = 0; i < args.Length; i++)
      {
        if (args[i] == "--action" && i + 1 < args.Length) actions.Add(args[++i]);
        else if (args[i] == "--options-page" && i + 1 < args.Length) optionsPages.Add(args[++i]);
        else if (!args[i].Equals("/internal", StringComparison.OrdinalIgnoreCase)) solutionPath = args[i];
      }
      if (solutionPath == null)
      {
        Console.Error.WriteLine("Usage: Host <solution folder, .sln or .slnx> [--action <ActionId>]... [--options-page <PageId>]... [/internal]");
        return 1;
      }

      using (var host = new HostEnvironment(HostEnvironment.PluginAssemblies, onCreated: component => Console.WriteLine("Created " + component.GetType().FullName)))
      {
        host.Shell.GetComponent<SolutionModel>().FrontendReceived.Advise(Lifetime.Eternal, received => Console.WriteLine("Frontend: " + received));
        var solution = host.OpenSolution(solutionPath);
        Console.WriteLine("Opened solution " + solution.SolutionFilePath);
        var launches = new List<IUnitTestLaunch>();
        foreach (var actionId in actions)
        {
          var executed = host.ExecuteAction(actionId, new DataContext(((JetBrains.ProjectModel.Solution) solution).Container).Add(UnitTestDataConstants.Launches, launches));
          Console.WriteLine("Action " + actionId + (executed == null ? ": not found" : executed.Value ? ": executed" : ": disabled"));
        }
        // the unit test launches that the actions started run to their end
        foreach (var launch in launches)
          Console.WriteLine("Launch in " + launch.Session.Name.Value + ": " + (launch.Completion.ContinueWith(ended => ended.Exception?.GetBaseException().Message).Result ?? "ended"));
        foreach (var pageId in optionsPages)
          using (var dialog = new LifetimeDefinition())
          {
            var page = host.BuildOptionsPage(dialog.Lifetime, pageId);
            var printer = new PrettyPrinter();
            using (printer.IndentCookie()) page?.Print(printer);
            Console.Write("Options page " + pageId + (page == null ? ": not found" + Environment.NewLine : ":" + Environment.NewLine + printer));
          }
        host.CloseSolution();
        Console.WriteLine("Closed solution " + solution.SolutionFilePath);
      }
      return 0;
    }
  }
}
