// Stand-in for the unit test framework's host provider that runs tests ("Process"): the tests of a run go to the test
// platform in a process of their own (dotnet test of the project, built by the launch, filtered to them), and each test's
// result is read from the run's TRX report.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;

namespace JetBrains.ReSharper.UnitTestFramework
{
  [UnitTestHostProvider]
  public class ProcessHostProvider : IHostProvider
  {
    public string ID => "Process";
    public HostProviderAvailability GetAvailability() => HostProviderAvailability.Available;
    public HostProviderAvailability GetAvailability(IUnitTestElement element) => HostProviderAvailability.Available;
    public bool SuppressBuild() => false;
    public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch) => new ProcessTaskRunnerHostController(launch);

    private sealed class ProcessTaskRunnerHostController : ITaskRunnerHostController
    {
      private static readonly XNamespace ourTrx = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";
      private readonly IUnitTestLaunch myLaunch;

      public ProcessTaskRunnerHostController(IUnitTestLaunch launch) { myLaunch = launch; }

      public string HostId => "Process";

      public Task PrepareForRun(IUnitTestRun run) => Task.CompletedTask;

      public TaskRunnerFramework.ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) => null;

      public async Task RunAsync(IUnitTestRun run)
      {
        var output = run.Project.GetOutputFilePath(run.TargetFrameworkId).Directory;
        var results = Path.Combine(Path.GetTempPath(), "test-results-" + Guid.NewGuid().ToString("N"));
        var filter = string.Join("|", run.Elements.Select(element => "FullyQualifiedName=" + element.Id.Id));
        var start = new ProcessStartInfo("dotnet", $"test \"{run.Project.ProjectFileLocation.FullPath}\" --no-build --framework {output.Name} " +
          $"--filter \"{filter}\" --logger \"trx;LogFileName=run.trx\" --results-directory \"{results}\"")
          { WorkingDirectory = output.FullPath, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // in turn with a covered run, whose coverlet instruments the assemblies in place
        await JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.CoverageProfilingInstance.TestRuns.WaitAsync();
        try
        {
          using (var process = Process.Start(start))
          {
            var errors = process.StandardError.ReadToEndAsync();
            myLaunch.Output.Verbose(await process.StandardOutput.ReadToEndAsync() + await errors);
            process.WaitForExit();
          }
        }
        finally
        {
          JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.CoverageProfilingInstance.TestRuns.Release();
        }
        var resultManager = myLaunch.Solution.GetComponent<IUnitTestResultManager>();
        var trx = Path.Combine(results, "run.trx");
        var outcomes = File.Exists(trx)
          ? XDocument.Load(trx).Descendants(ourTrx + "UnitTestResult").ToLookup(r => (string) r.Attribute("testName"), r => (string) r.Attribute("outcome"))
          : Enumerable.Empty<string>().ToLookup(_ => "", _ => "");
        foreach (var element in run.Elements)
        {
          var outcome = outcomes.Where(o => o.Key == element.Id.Id || o.Key.StartsWith(element.Id.Id + "(")).SelectMany(o => o).ToList();
          resultManager.SetResult(element, myLaunch.Session, outcome.Count == 0 ? UnitTestStatus.Aborted
            : outcome.All(o => o == "Passed") ? UnitTestStatus.Success : outcome.Contains("Failed") ? UnitTestStatus.Failed : UnitTestStatus.Ignored);
        }
        if (Directory.Exists(results)) Directory.Delete(results, true);
      }
    }
  }
}
