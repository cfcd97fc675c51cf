// Stand-in for the JetBrains.Util process helpers: child processes with their output piped, command lines, a watchdog
// that ends this process with its parent, the bitness of a process, and the names of the named pipes (Windows).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;

namespace JetBrains.Util
{
  public static class InvokeChildProcess
  {
    public sealed class StartInfo
    {
      public StartInfo(FileSystemPath executable) { Executable = executable; }

      public FileSystemPath Executable { get; }
      public CommandLineBuilderJet Arguments { get; set; } = new CommandLineBuilderJet();
      public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;
      public PipeStreams Pipe { get; set; } = PipeStreams.Custom((chunk, stdout, logger) => { });
    }

    public sealed class PipeStreams
    {
      private PipeStreams(Action<string, bool, ILogger> onChunk) { OnChunk = onChunk; }

      internal Action<string, bool, ILogger> OnChunk { get; }

      /// <summary>Each line the process writes, with whether it came on the standard output.</summary>
      public static PipeStreams Custom(Action<string, bool, ILogger> onChunk) => new PipeStreams(onChunk);
    }

    /// <summary>Runs the process to its end, its lines handed to the pipe; it is killed at the timeout or with the lifetime.</summary>
    public static Task<int> InvokeCore(Lifetime lifetime, StartInfo startInfo) => Task.Run(() =>
    {
      var logger = Logging.Logger.GetLogger(typeof(InvokeChildProcess));
      using (var process = new Process { StartInfo = new ProcessStartInfo(startInfo.Executable.FullPath, startInfo.Arguments.ToString())
               { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } })
      {
        process.OutputDataReceived += (sender, args) => { if (args.Data != null) startInfo.Pipe.OnChunk(args.Data, true, logger); };
        process.ErrorDataReceived += (sender, args) => { if (args.Data != null) startInfo.Pipe.OnChunk(args.Data, false, logger); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (((CancellationToken) lifetime).Register(process.Kill))
          if (!process.WaitForExit((int) Math.Min(int.MaxValue, startInfo.Timeout.TotalMilliseconds)))
          {
            process.Kill();
            throw new TimeoutException($"{startInfo.Executable} did not end in {startInfo.Timeout}");
          }
        process.WaitForExit();
        return process.ExitCode;
      }
    });
  }

  /// <summary>A command line, each parameter quoted when it holds spaces or quotes.</summary>
  public sealed class CommandLineBuilderJet
  {
    private readonly List<string> myParameters = new List<string>();

    public CommandLineBuilderJet AppendParameterWithQuoting(string parameter)
    {
      myParameters.Add(parameter.Length > 0 && parameter.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? parameter : "\"" + parameter.Replace("\"", "\\\"") + "\"");
      return this;
    }

    public override string ToString() => string.Join(" ", myParameters);
  }

  public static class ProcessWatchdog
  {
    /// <summary>When the variable names a process id, this process exits once that process has ended.</summary>
    public static void StartWatchdogForPidEnvironmentVariable(string variable)
    {
      if (int.TryParse(Environment.GetEnvironmentVariable(variable), out var pid)) StartWatchdogForPid(pid);
    }

    /// <summary>This process exits once the process of the id has ended.</summary>
    public static void StartWatchdogForPid(int pid)
    {
      new Thread(() =>
      {
        try
        {
          using (var parent = Process.GetProcessById(pid))
          {
            parent.WaitForExit();
            while (!parent.HasExited) Thread.Sleep(200); // Mono does not wait for a process it did not start
          }
        }
        catch (ArgumentException)
        {
          // already gone
        }
        Environment.Exit(0);
      }) { Name = "Watchdog of " + pid, IsBackground = true }.Start();
    }
  }

  public static class ProcessUtil
  {
    /// <summary>Whether the process of the handle runs 64-bit code (not under WOW64 on a 64-bit Windows).</summary>
    public static unsafe bool Is64BitProcess(void* processHandle)
    {
      if (!Environment.Is64BitOperatingSystem) return false;
      if (!Kernel32Dll.IsWow64Process(processHandle, out var wow64)) throw new System.ComponentModel.Win32Exception();
      return !wow64;
    }
  }
}

namespace JetBrains.Util.NamedPipes
{
  public static class NamedPipeUtils
  {
    /// <summary>The names of this machine's named pipes that match the pattern (Windows).</summary>
    public static IList<string> GetNamedPipeNames(string searchPattern) =>
      Directory.GetFiles(@"\\.\pipe\", searchPattern).Select(Path.GetFileName).ToList();
  }
}
