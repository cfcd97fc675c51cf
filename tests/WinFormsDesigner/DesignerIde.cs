using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Xunit;

namespace Tests.WinFormsDesigner
{
  /// <summary>An X server of its own for the designer processes of the tests (on a display it picks itself).</summary>
  public sealed class XServer : IDisposable
  {
    /// <summary>
    /// With -displayfd 1, Xvfb writes the display number it chose to stdout once it is ready. The
    /// constructor reads that line.
    /// </summary>
    private readonly Process myXvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1280x1024x24")
      { RedirectStandardOutput = true, RedirectStandardError = true })!;

    public XServer()
    {
      // stderr is drained and discarded so Xvfb never blocks on a full pipe.
      myXvfb.ErrorDataReceived += (sender, args) => { };
      myXvfb.BeginErrorReadLine();
      // Blocks until Xvfb reports its display. For example, "5" gives ":5".
      Display = ":" + myXvfb.StandardOutput.ReadLine();
    }

    public string Display { get; }

    public void Dispose()
    {
      // Waiting for exit keeps the next server from starting while this one still holds its
      // display.
      myXvfb.Kill();
      myXvfb.WaitForExit();
    }
  }

  /// <summary>The IDE's side of the designer: it listens on loopback, binds the process's model, starts the designer
  /// under Mono as the IDE starts it, and hands over the project and the forms to design.</summary>
  public sealed class DesignerIde : IDisposable
  {
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private readonly StringBuilder myOutput = new StringBuilder();

    public DesignerIde(XServer xServer, bool headless = false, int parentPid = 0, bool unembedded = false)
    {
      var lifetime = myLifetime.Lifetime;
      // Protocol traffic is handled on its own "IDE" thread.
      var scheduler = SingleThreadScheduler.RunOnSeparateThread(lifetime, "IDE");
      // The wire listens on a port it picks; the designer gets the port as its argument.
      var wire = new SocketWire.Server(lifetime, scheduler, null, "IDE");
      Model = new WinFormsProcessModel(lifetime, new Protocol("IDE", new Serializers(), new Identities(IdKind.Server), scheduler, wire, lifetime));
      using var initialized = new ManualResetEventSlim();
      // Advised before the process starts, so the signal cannot be missed.
      Model.ProcessInitialized.Advise(lifetime, initialized.Set);

      var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
      start.ArgumentList.Add(Exe);
      start.ArgumentList.Add(wire.Port.ToString());
      start.Environment["DISPLAY"] = xServer.Display;
      start.Environment["TMPDIR"] = TempFolder;
      // 0 means this test process is the parent the designer watches.
      start.Environment["WINFORMS_DESIGNER_PARENT_PROCESS_PID"] = (parentPid == 0 ? Environment.ProcessId : parentPid).ToString();
      if (headless) start.Environment["WINFORMS_DESIGNER_HEADLESS_MODE"] = "1";
      if (unembedded) start.Environment["WINFORMS_DESIGNER_UNEMBEDDING_MODE"] = "1";
      Process = Process.Start(start)!;
      // Handlers run on pool threads, so both streams append under a lock. Output goes into every
      // failure message.
      Process.OutputDataReceived += (sender, args) => { lock (myOutput) myOutput.AppendLine(args.Data); };
      Process.ErrorDataReceived += (sender, args) => { lock (myOutput) myOutput.AppendLine(args.Data); };
      Process.BeginOutputReadLine();
      Process.BeginErrorReadLine();
      var exited = new ManualResetEventSlim();
      // Exited fires only when this is set.
      Process.EnableRaisingEvents = true;
      Process.Exited += (sender, args) => exited.Set();
      // Whichever comes first wins. A designer that dies early fails the test at once, showing its
      // output, instead of after Timeout.
      Assert.True(WaitHandle.WaitAny(new[] { initialized.WaitHandle, exited.WaitHandle }, Timeout) == 0, "The designer did not start: " + Output);
    }

    public static string Exe
    {
      get
      {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)); // tests/bin/<Configuration>/net10.0
        var root = bin;
        // Walks up to the folder holding Plugins.sln. If no such folder exists, Parent becomes
        // null at the filesystem root and this throws.
        while (!File.Exists(Path.Combine(root.FullName, "Plugins.sln")))
          root = root.Parent!;
        // The designer is taken from the same configuration as the tests. For example, Debug gives
        // build/WinFormsDesigner/bin/Debug/net48.
        return Path.Combine(root.FullName, "build", "WinFormsDesigner", "bin", bin.Parent!.Name, "net48", "JetBrains.ReSharper.Features.WinForms.Designer.External.exe");
      }
    }

    public WinFormsProcessModel Model { get; }
    public Process Process { get; }
    public string TempFolder { get; } = Directory.CreateTempSubdirectory("winforms-designer-").FullName;
    public Lifetime Lifetime => myLifetime.Lifetime;

    public string Output
    {
      get { lock (myOutput) return myOutput.ToString(); }
    }

    /// <summary>Opens a designer on the form, as the IDE does when the user opens the form's design view, and waits until
    /// the form is loaded (or failed to).</summary>
    public DesignerModel Open(CodeCompileUnit form, string[] typeToAssemblyCache = null, Resource[] resources = null, HandlerDefinition[] handlers = null) =>
      Open(ToJson(form), typeToAssemblyCache, resources, handlers);

    public DesignerModel Open(string tree, string[] typeToAssemblyCache = null, Resource[] resources = null, HandlerDefinition[] handlers = null)
    {
      // Null arrays count as empty.
      var designer = new DesignerModel(tree, (resources ?? new Resource[0]).ToList(), (typeToAssemblyCache ?? new string[0]).ToList());
      foreach (var handler in handlers ?? new HandlerDefinition[0])
        designer.ExistingHandlers.Add(handler);
      var loading = false;
      // The new designer's key is the count plus one; with two designers active, it goes under 3.
      // InternalError is accepted at once. Idle counts only after Loading was seen, which skips
      // the Idle the property reports on advise.
      Next(designer.DesignerState, () => Model.ActiveDesigners[Model.ActiveDesigners.Count() + 1] = designer,
        state => state == ExternalDesignerState.InternalError || (loading |= state == ExternalDesignerState.Loading) && state == ExternalDesignerState.Idle);
      return designer;
    }

    /// <summary>Asks the designer for its changes, as the IDE does before it saves the form.</summary>
    public DesignerStructureUpdate Update(DesignerModel designer, bool force = true) =>
      Next(designer.UpdateDesignerInfo, () => designer.RequestUpdate.Fire(force));

    /// <summary>The first value after the trigger that the predicate accepts (a property gives its current value first).</summary>
    public T Next<T>(ISource<T> source, Action trigger, Func<T, bool> predicate = null)
    {
      // The nested lifetime drops the subscription when the wait returns or fails.
      using var waiting = myLifetime.Lifetime.CreateNested();
      var values = new System.Collections.Concurrent.BlockingCollection<T>();
      // Subscribing before the trigger means an immediate answer is not lost.
      source.Advise(waiting.Lifetime, values.Add);
      trigger();
      while (true)
      {
        Assert.True(values.TryTake(out var value, Timeout), $"Nothing came from {source}: " + Output);
        if (predicate == null || predicate(value)) return value;
      }
    }

    /// <summary>The tree as the IDE sends it: JSON naming each object's type, the CodeDom types in `System` as on the
    /// .NET Framework.</summary>
    public static string ToJson(CodeCompileUnit unit) => JsonConvert.SerializeObject(unit,
      new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, SerializationBinder = new FrameworkAssemblies() });

    /// <summary>Waits for the first value that the predicate accepts; handlers get a property's current value first.</summary>
    public T Await<T>(ISource<T> source, Func<T, bool> predicate)
    {
      // Unlike Next, there is no trigger and the predicate is required.
      using var waiting = myLifetime.Lifetime.CreateNested();
      var values = new System.Collections.Concurrent.BlockingCollection<T>();
      source.Advise(waiting.Lifetime, values.Add);
      while (true)
      {
        Assert.True(values.TryTake(out var value, Timeout), $"No awaited value came from {source}: " + Output);
        if (predicate(value)) return value;
      }
    }

    public void Dispose()
    {
      myLifetime.Terminate();
      // Kill(true) also ends the designer's child processes. The exit is awaited before TempFolder
      // is deleted, since the designer uses it as TMPDIR.
      if (!Process.HasExited) Process.Kill(true);
      Process.WaitForExit();
      Directory.Delete(TempFolder, true);
    }

    private sealed class FrameworkAssemblies : DefaultSerializationBinder
    {
      public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
      {
        base.BindToName(serializedType, out assemblyName, out typeName);
        if (serializedType.Namespace == "System.CodeDom" || serializedType.Namespace == "System.Collections.Specialized") assemblyName = "System";
      }
    }
  }
}
