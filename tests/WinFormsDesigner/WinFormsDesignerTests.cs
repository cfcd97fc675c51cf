using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Core;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.WinFormsDesigner.SampleProject;

namespace Tests.WinFormsDesigner
{
  /// <summary>The designer process (018) run under Mono on an X server of its own, the IDE played by the test.</summary>
  public sealed class WinFormsDesignerTests : IClassFixture<XServer>
  {
    private static readonly ParameterDefinition[] ourEventHandlerParameters =
      { new ParameterDefinition("sender", "System.Object"), new ParameterDefinition("e", "System.EventArgs") };

    private readonly XServer myXServer;

    public WinFormsDesignerTests(XServer xServer) { myXServer = xServer; }

    [Fact]
    public void ProcessConnectsSaysItIsReadyAndEndsWhenAskedOrWithItsParent()
    {
      using (var ide = new DesignerIde(myXServer))
      {
        var tempFolder = Path.Combine(ide.TempFolder, "JetBrains");
        // The designer keeps exactly one WinFormsDesigner* folder under the JetBrains temp folder,
        // and removes it on a clean exit.
        Assert.Single(Directory.GetDirectories(tempFolder, "WinFormsDesigner*"));

        ide.Model.ExitProcess.Fire(Unit.Instance);

        // The process output is the failure message, so a timeout shows what the designer printed.
        Assert.True(ide.Process.WaitForExit(DesignerIde.Timeout), ide.Output);
        Assert.Equal(0, ide.Process.ExitCode);
        Assert.Empty(Directory.GetDirectories(tempFolder, "WinFormsDesigner*"));
      }

      // This stands in for the parent whose death the designer watches. The 600-second sleep
      // bounds it should Kill never be reached.
      using var parent = Process.Start("sleep", "600")!;
      using (var ide = new DesignerIde(myXServer, parentPid: parent.Id))
      {
        parent.Kill();
        Assert.True(ide.Process.WaitForExit(DesignerIde.Timeout), ide.Output);
      }

      // Started without a port, the designer prints "wrong args count" and exits with 1.
      using var withoutPort = Process.Start(new ProcessStartInfo("mono", $"\"{DesignerIde.Exe}\"") { RedirectStandardOutput = true })!;
      Assert.Equal("wrong args count", withoutPort.StandardOutput.ReadToEnd().Trim());
      withoutPort.WaitForExit();
      Assert.Equal(1, withoutPort.ExitCode);
    }

    [Fact]
    public void AddedControlComesBackAsRegeneratedCodeFieldsAndChangedElements()
    {
      var project = new SampleProject();
      using var ide = new DesignerIde(myXServer, headless: true);
      ide.Model.Environment.Value = project.Environment;
      var designer = ide.Open(ButtonAndLabel());
      Assert.Equal(ExternalDesignerState.Idle, designer.DesignerState.Value);
      Assert.Null(designer.ErrorMessage.Value);

      var references = new ConcurrentQueue<FilePath>();
      ide.Model.ReferenceAssembly.Advise(ide.Lifetime, references.Enqueue);
      var added = ide.Next(designer.UpdateDesignerInfo,
        () => designer.GetTestWinFormsDesignModel().ForceAddElementToSurface.Fire(new ToolboxItem("Sample.Controls.Badge", new FilePath(project.Assembly, false))));

      Assert.Contains("this.badge1 = new Sample.Controls.Badge();", added.InitializeComponent);
      Assert.Contains("this.Controls.Add(this.badge1);", added.InitializeComponent);
      Assert.Contains("this.label1.Text = \"Hello\";", added.InitializeComponent);
      // The fields come back as a preserved-reference array under "$values". The new field comes
      // last.
      Assert.Equal(new[] { "button1", "label1", "badge1" }, JObject.Parse(added.Fields)["$values"]!.Select(field => (string) field["Name"]));
      Assert.Equal(new[] { "badge1" }, added.ChangedElements.AffectedElements);
      // The toolbox item's assembly is reported exactly once.
      Assert.Equal(new[] { new FilePath(project.Assembly, false) }, references);
      Assert.Equal(ExternalDesignerState.READY, designer.DesignerState.Value);

      // Mono's form designer adds its menu commands again on a reload without having removed them: the reload fails,
      // and the designer says so to the IDE
      ide.Next(designer.ErrorMessage, () => designer.ReloadSurface.Fire(DesignerIde.ToJson(ButtonAndLabel())), error => error != null);
      Assert.Equal(ExternalDesignerState.InternalError, designer.DesignerState.Value);
    }

    [Fact]
    public void MovedControlGoesBackOnUndoAndMovesAgainOnRedoAndTheCodeIsRegeneratedEachTime()
    {
      // A fresh temporary folder keeps runs from sharing the form file.
      var form = Path.Combine(Directory.CreateTempSubdirectory("winforms-form-").FullName, "Form1.json");
      File.WriteAllText(form, DesignerIde.ToJson(ButtonAndLabel()));

      // Index 0 is whatever precedes the first marker. Steps 1 to 3 follow the move, the undo and
      // the redo: button1 moves from (12, 42) to (40, 40), goes back, then moves again.
      var steps = RunRulesDriver("keys", form, "button1", "Control, Z", "Control, Shift, Z").Split("--- ");

      Assert.Contains("this.button1.Location = new System.Drawing.Point(40, 40);", steps[1]);
      Assert.Contains("this.button1.Location = new System.Drawing.Point(12, 42);", steps[2]);
      Assert.Contains("this.button1.Location = new System.Drawing.Point(40, 40);", steps[3]);
      // label1 keeps (12, 72) through all of it, so only the moved control changes.
      Assert.Contains("this.label1.Location = new System.Drawing.Point(12, 72);", steps[3]);
    }

    [Fact]
    public void EventHandlerIsShownWhenTheEventHasOneElseGeneratedUnderANameNoHandlerHas()
    {
      using var ide = new DesignerIde(myXServer, headless: true);
      ide.Model.Environment.Value = new SampleProject().Environment;
      var form = Form(new[] { ("button1", Type("System.Windows.Forms.Button")), ("label1", Type("System.Windows.Forms.Label")) },
        new CodeAttachEventStatement(Field("button1"), "Click", new CodeDelegateCreateExpression(Type("System.EventHandler"), new CodeThisReferenceExpression(), "button1_Click")));
      var designer = ide.Open(form, handlers: new[]
      {
        new HandlerDefinition("button1_Click", ourEventHandlerParameters),
        new HandlerDefinition("label1_Click", ourEventHandlerParameters)
      });
      var test = designer.GetTestWinFormsDesignModel();

      // button1's Click is already attached to button1_Click, so that handler is shown rather than
      // generated.
      var shown = ide.Next(designer.ShowEventHandler, () => test.ForceGenerateEventHandler.Fire(new TestEventHandler("button1", "Click")));
      Assert.Equal(new HandlerDefinition("button1_Click", ourEventHandlerParameters), shown);

      var generated = ide.Next(designer.GenerateEventHandler, () => test.ForceGenerateEventHandler.Fire(new TestEventHandler("label1", "Click")));
      // label1_Click is already among the IDE's handlers, so the generated name gets the suffix
      // _1.
      Assert.Equal(new HandlerDefinition("label1_Click_1", ourEventHandlerParameters), generated);

      var update = ide.Update(designer);
      Assert.Contains("this.button1.Click += new System.EventHandler(this.button1_Click);", update.InitializeComponent);
      Assert.Contains("this.label1.Click += new System.EventHandler(this.label1_Click_1);", update.InitializeComponent);
    }

    [Fact]
    public void GenericTypeNamesAreResolvedWithTheirArgumentsOverTheIdesTypeToAssemblyCache()
    {
      // (Mono's CodeTypeReference keeps the brackets of arguments written `[[System.String]]`: they are not resolved there)
      var project = new SampleProject();

      // Arguments before "--" are type|assembly pairs that fill the cache. The names after it are
      // resolved one per output line, and an unresolved name prints "null".
      var types = RunRulesDriver("types", project.Assembly, "Sample.Controls.ItemsPanel`1|Sample", "Sample.Controls.Badge|Sample", "--",
        "Sample.Controls.ItemsPanel`1[System.String]", "Sample.Controls.ItemsPanel`1[Sample.Controls.Badge]", "Sample.Controls.Badge",
        "System.Windows.Forms.Button", "Sample.Controls.Missing").Split('\n', StringSplitOptions.RemoveEmptyEntries);

      Assert.Equal(new[]
      {
        "Sample.Controls.ItemsPanel`1[System.String]", "Sample.Controls.ItemsPanel`1[Sample.Controls.Badge]", "Sample.Controls.Badge",
        "System.Windows.Forms.Button", "null"
      }, types);
    }

    [Fact]
    public void ImageImportedForAPropertyIsAddedToTheProjectResources()
    {
      var project = new SampleProject();
      using var ide = new DesignerIde(myXServer, headless: true);
      ide.Model.Environment.Value = project.Environment;
      var designer = ide.Open(ButtonAndLabel());
      var image = Path.Combine(project.Folder, "logo.png");

      var item = ide.Next(ide.Model.AddProjectResourceItem, () => designer.GetTestWinFormsDesignModel().ForceGenerateGlobalResource.Fire(
        new TestGlobalResource("button1", "BackgroundImage", "Sample.Properties.Resources", "logo", new FilePath(image, false))));

      Assert.Equal(new ProjectResourceItem(new FilePath("Properties/Resources.resx", true), new FilePath(image, false), "logo", "Sample.Properties.Resources"), item);
    }

    /// <summary>Compiles the rules driver with Mono's mcs beside a copy of the designer, and runs it under Mono; its steps
    /// are judged by what it prints (Mono's finalizers may throw at its exit, after every step).</summary>
    private string RunRulesDriver(params string[] arguments)
    {
      return Run("mono", ourDriverFolder.Value, myXServer.Display, false, new[] { "RulesDriver.exe" }.Concat(arguments).ToArray());
    }

    /// <summary>
    /// The driver is compiled once and shared by every test. mcs runs inside the copied folder, so
    /// the bare names given to -r are those of the copies.
    /// </summary>
    private static readonly Lazy<string> ourDriverFolder = new Lazy<string>(() =>
    {
      var folder = Directory.CreateTempSubdirectory("winforms-rules-").FullName;
      foreach (var file in Directory.GetFiles(Path.GetDirectoryName(DesignerIde.Exe)!))
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
      Run("mcs", folder, null, true, "-r:System.Windows.Forms", "-r:System.Design", "-r:System.Drawing", "-r:Stubs.dll", "-r:" + Path.GetFileName(DesignerIde.Exe),
        "-r:/usr/lib/mono/4.5/Facades/netstandard.dll", "-out:RulesDriver.exe", Path.Combine(AppContext.BaseDirectory, "WinFormsDesigner", "Driver", "RulesDriver.cs"));
      return folder;
    });

    private static string Run(string program, string workingDirectory, string display, bool exitCodeCounts, params string[] arguments)
    {
      var start = new ProcessStartInfo(program) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
      foreach (var argument in arguments) start.ArgumentList.Add(argument);
      // Only the driver needs the fixture's X server. mcs gets no DISPLAY.
      if (display != null) start.Environment["DISPLAY"] = display;
      using var process = Process.Start(start)!;
      // Standard error is read asynchronously while standard output is read to its end, so neither
      // pipe can fill and block the child while the other is being drained.
      var errors = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      // The rules driver passes false, so only its printed output decides its steps. A failing
      // compiler run reports both streams in the assertion message.
      Assert.True(process.ExitCode == 0 || !exitCodeCounts, output + errors.Result);
      return output;
    }

    [Fact]
    public void OnlyInHeadlessTestModeDoesAnUpdateRequestWithoutChangesGetTheCode()
    {
      using (var ide = new DesignerIde(myXServer))
      {
        ide.Model.Environment.Value = new SampleProject().Environment;
        var designer = ide.Open(ButtonAndLabel());
        Assert.NotNull(designer.ProcessWindowId.Value);
        // Without headless mode, an update request on an unchanged form yields no code.
        Assert.Null(ide.Update(designer, force: false));
        Assert.Null(ide.Update(designer));

        // A form serialized as "null" makes loading fail, and the designer reports it as an
        // internal error.
        var broken = ide.Open("null");
        Assert.Equal(ExternalDesignerState.InternalError, broken.DesignerState.Value);
        Assert.Equal("Failed to complete designer loading", broken.ErrorMessage.Value.Message);
      }

      using (var ide = new DesignerIde(myXServer, headless: true))
      {
        ide.Model.Environment.Value = new SampleProject().Environment;
        var designer = ide.Open(ButtonAndLabel());
        Assert.Contains("this.label1.Text = \"Hello\";", ide.Update(designer, force: false).InitializeComponent);
      }
    }
  }
}
