using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Host;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Tests.DotTrace
{
  /// <summary>The host with its data in a temp folder, and a small program to profile, compiled there.</summary>
  public sealed class DotTraceHost : IDisposable
  {
    /// <summary>
    /// Exits with 3 so a test can tell a finished run. With an argument, each line read advances
    /// it: the first ends Work, the second ends Rest.
    /// </summary>
    private const string ProfileeSource = @"using System;
public static class Program
{
  public static double Work(int n)
  {
    double sum = 0;
    for (var i = 1; i < n; i++) sum += Math.Sqrt(i) * Math.Sin(i);
    return sum;
  }

  public static double Rest(int n)
  {
    double product = 1;
    for (var i = 1; i < n; i++) product *= 1 + Math.Cos(i) / n;
    return product;
  }

  public static int Main(string[] args)
  {
    var watch = System.Diagnostics.Stopwatch.StartNew();
    var lines = 0;
    if (args.Length > 0)
    {
      Console.WriteLine(""ready"");
      new System.Threading.Thread(() => { while (Console.ReadLine() != null) lines++; }) { IsBackground = true }.Start();
      if (Environment.GetEnvironmentVariable(""PROFILEE_READY"") is string ready) System.IO.File.WriteAllText(ready, """");
    }
    double total = 0;
    while (args.Length > 0 ? lines == 0 : watch.ElapsedMilliseconds < 500) total += Work(100000);
    if (args.Length > 0) Console.WriteLine(""resting "" + Rest(3000000));
    while (lines == 1) total += Rest(100000);
    Console.WriteLine(total);
    return 3;
  }
}";

    public DotTraceHost(string folder = null)
    {
      Folder = folder ?? Path.Combine(Path.GetTempPath(), "dottrace-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Folder);
      // All host data lives under Folder, so Restart on the same folder keeps what the host
      // stored.
      Host = new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("Tests", FileSystemPath.Parse(Folder)));
    }

    public string Folder { get; }
    public HostEnvironment Host { get; private set; }
    public T Get<T>() where T : class => Host.Shell.GetComponent<T>();
    public IThreading Threading => Get<IThreading>();

    /// <summary>Ends the host's components and starts them again on the same folder.</summary>
    public void Restart()
    {
      // Disposed first, so the new host is the only one using the folder.
      Host.Dispose();
      Host = new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("Tests", FileSystemPath.Parse(Folder)));
    }

    /// <summary>Profilee.dll (or the assembly at the path), which computes for half a second in Program.Work and exits with 3;
    /// given an argument, it prints "ready" (and makes the file that PROFILEE_READY names) and computes in Work until it reads a line, then prints "resting" and computes
    /// in Program.Rest until it reads another.</summary>
    public string CompileProfilee(string path = null)
    {
      path = path ?? Path.Combine(Folder, "Profilee.dll");
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // The assembly name follows the file name, e.g. "Profilee" for Profilee.dll.
      var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(path), new[] { CSharpSyntaxTree.ParseText(ProfileeSource) },
        DebuggerSymbols.SampleAssembly.FrameworkReferences(), new CSharpCompilationOptions(OutputKind.ConsoleApplication));
      var result = compilation.Emit(path);
      if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics));
      // Lets dotnet run the DLL on the tests' runtime: for Environment.Version 8.0.1 this writes
      // tfm net8.0 and framework version 8.0.1.
      File.WriteAllText(Path.ChangeExtension(path, ".runtimeconfig.json"),
        $"{{\"runtimeOptions\":{{\"tfm\":\"net{Environment.Version.Major}.0\",\"framework\":{{\"name\":\"Microsoft.NETCore.App\",\"version\":\"{Environment.Version}\"}}}}}}");
      return path;
    }

    /// <summary>Waits for the signal the code raises, failing after a minute.</summary>
    public static void Await(ManualResetEventSlim happened, string what) =>
      Xunit.Assert.True(happened.Wait(TimeSpan.FromMinutes(1)), "Timed out waiting for " + what);

    public void Dispose()
    {
      // The host goes first because its data is in the folder deleted next.
      Host.Dispose();
      Directory.Delete(Folder, true);
    }
  }
}
