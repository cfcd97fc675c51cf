using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests.Launcher
{
  /// <summary>Runs the built JetLauncher.exe under Mono on a small target assembly compiled by Mono's mcs.</summary>
  public class LauncherTests
  {
    /// <summary>
    /// Main returns 42, Throw raises an exception with an inner exception, and ShowContent prints
    /// readme.txt from the domain's base directory and returns 7.
    /// </summary>
    private const string TargetSource = @"using System; using System.IO;
public static class Entry
{
  public static int Main() { Console.WriteLine(""Hello from the target in "" + AppDomain.CurrentDomain.FriendlyName); return 42; }
  public static int Throw() { throw new InvalidOperationException(""The target failed."", new ArgumentException(""Inner cause."")); }
  public static int ShowContent() { Console.Write(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ""readme.txt""))); return 7; }
}";

    /// <summary>
    /// The target is compiled by mcs once per test run into a fresh temporary folder; on failure,
    /// the compiler output is the assert message.
    /// </summary>
    private static readonly Lazy<string> ourTarget = new Lazy<string>(() =>
    {
      var folder = Directory.CreateTempSubdirectory("launcher-target-").FullName;
      File.WriteAllText(Path.Combine(folder, "Target.cs"), TargetSource);
      var (exit, output) = Run("mcs", null, "-target:library", "-out:" + Path.Combine(folder, "Target.dll"), Path.Combine(folder, "Target.cs"));
      Assert.True(exit == 0, output);
      return Path.Combine(folder, "Target.dll");
    });

    private static string LauncherExe
    {
      get
      {
        // Walks up from the test binaries to the folder holding Plugins.sln, and takes the
        // configuration name from bin's parent so the launcher matches the test build.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)); // tests/bin/<Configuration>/net10.0
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "Plugins.sln")))
          root = root.Parent;
        return Path.Combine(root.FullName, "build", "JetLauncher", "bin", bin.Parent.Name, "net48", "JetLauncher.exe");
      }
    }

    private static (int exit, string output) Run(string program, string tempFolder, params string[] args)
    {
      // Stderr is read asynchronously while stdout is read to its end, so neither pipe fills up
      // and blocks the child.
      var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
      foreach (var arg in args)
        psi.ArgumentList.Add(arg);
      // TMPDIR is set only when a folder is given; otherwise the child inherits the environment.
      if (tempFolder != null)
        psi.Environment["TMPDIR"] = tempFolder;
      using var process = Process.Start(psi);
      var stderr = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd() + stderr.Result;
      process.WaitForExit();
      return (process.ExitCode, output);
    }

    /// <summary>
    /// The target is named by AssemblyFile; by default it is the compiled Target.dll.
    /// </summary>
    private static (int exit, string output) Launch(string methodName, string assemblyFile = null) =>
      Run("mono", null, LauncherExe, "/Launcher::Mode:InvokeMethod", "/Launcher::AssemblyFile:" + (assemblyFile ?? ourTarget.Value),
        "/Launcher::ClassName:Entry", "/Launcher::MethodName:" + methodName);

    [Fact]
    public void InvokesTheStaticMethodInItsOwnDomainAndReturnsItsExitCode()
    {
      var (exit, output) = Launch("Main");

      Assert.Equal(42, exit);
      Assert.Equal("Hello from the target in Entryway", output.Trim());
    }

    [Fact]
    public void MissingTargetOrParametersEndWithTheLaunchersErrorText()
    {
      var (_, output) = Launch("Main", Path.Combine(Path.GetDirectoryName(ourTarget.Value), "Missing.dll"));
      Assert.Contains("Error: JetBrains Launcher could not run. The assembly " + Path.Combine(Path.GetDirectoryName(ourTarget.Value), "Missing.dll") + " could not be loaded by its file path.", output);

      (_, output) = Launch("Missing");
      Assert.Contains("Error: JetBrains Launcher could not run. The static method Missing could not be found in the type Entry", output);

      // Here neither an assembly nor a method is given.
      int exit;
      (exit, output) = Run("mono", null, LauncherExe, "/Launcher::Mode:InvokeMethod", "/Launcher::ClassName:Entry");
      Assert.Equal(0x57, exit); // E_INVALIDARG, as far as the exit status holds it
      Assert.Contains("Either assembly name or assembly file path must be specified.  The method name must be specified.", output);
    }

    [Fact]
    public void ExceptionOfTheTargetIsRenderedWithItsInnerExceptions()
    {
      var (exit, output) = Launch("Throw");

      Assert.Equal(0x09, exit); // the HRESULT of InvalidOperationException, 80131509h
      Assert.Contains("--- EXCEPTION #1/2 [ArgumentException]\nMessage = “Inner cause.”\nExceptionPath = Root.InnerException", output);
      Assert.Contains("--- EXCEPTION #2/2 [InvalidOperationException]\nMessage = “The target failed.”\nExceptionPath = Root", output);
      Assert.Contains("InnerException = “Exception #1 at Root.InnerException”", output);
      Assert.EndsWith("Error: JetBrains Launcher could not run. The target failed. Inner cause.", output.TrimEnd());
    }

    [Fact]
    public void ProductContentOfTheEntryZipIsExpandedIntoTheCacheBeforeTheTargetRuns()
    {
      // The launcher's DLLs are copied next to Product.exe so it can load them there.
      var folder = Directory.CreateTempSubdirectory("launcher-product-").FullName;
      foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(LauncherExe), "*.dll"))
        File.Copy(dll, Path.Combine(folder, Path.GetFileName(dll)));

      // the product content pack: the files marked SaveFile and those with no action marker are installed
      var content = new MemoryStream();
      // leaveOpen keeps the stream readable after the zip is closed, so content.ToArray below gets
      // the whole pack.
      using (var zip = new ZipArchive(content, ZipArchiveMode.Create, true))
      {
        zip.CreateEntryFromFile(ourTarget.Value, "Target.(PCFAction SaveFile).dll");
        using (var writer = new StreamWriter(zip.CreateEntry("readme.(PCFAction SaveFile).txt").Open()))
          writer.Write("Content from the pack");
        // This entry has no action marker, and it is still expected in the cache.
        zip.CreateEntry("plain.txt");
      }

      // the entry file: the launcher with its resources appended as a zip, the way it carries them off Windows
      var product = Path.Combine(folder, "Product.exe");
      using (var exe = File.Create(product))
      {
        using (var launcher = File.OpenRead(LauncherExe))
          launcher.CopyTo(exe);
        // This zip is written after the launcher bytes. Disposing it writes the central directory
        // at the end of the file.
        using var resources = new ZipArchive(exe, ZipArchiveMode.Create);
        void Resource(int id, byte[] bytes)
        {
          // The entries are stored without compression.
          using var stream = resources.CreateEntry("Resources/#10/#" + id, CompressionLevel.NoCompression).Open();
          stream.Write(bytes);
        }
        Resource(8767, Encoding.Unicode.GetBytes("Acme"));
        Resource(8766, Encoding.Unicode.GetBytes("Demo"));
        Resource(8765, Encoding.Unicode.GetBytes("1.2.3.4"));
        Resource(8770, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        Resource(8768, Encoding.Unicode.GetBytes(
          "/Launcher::Mode:InvokeMethod\0/Launcher::AssemblyName:Target\0/Launcher::ClassName:Entry\0/Launcher::MethodName:ShowContent\0"));
        Resource(666, content.ToArray());
      }

      var temp = Directory.CreateTempSubdirectory("launcher-temp-").FullName;
      // TMPDIR sends the content cache into a fresh temporary folder.
      var (exit, output) = Run("mono", temp, product, "/Launcher::ExpandProductContent");

      // Exit code 7 and readme.txt's text show that the target ran after the pack was expanded.
      Assert.Equal(7, exit);
      Assert.Equal("Content from the pack", output);
      var cache = Path.Combine(temp, "Acme", "Demo", "v1.2", "ProductContentCache", "0102030405060708");
      // Action markers are stripped from the file names; the names are compared in ordinal order.
      Assert.Equal(new[] { "Target.dll", "plain.txt", "readme.txt" }, Directory.GetFiles(cache).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
  }
}
