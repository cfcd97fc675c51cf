using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using Xunit;

namespace Tests.WinFormsDesigner
{
  /// <summary>A WinForms project as the IDE knows it: its output assembly (compiled by Mono's mcs), its project .resx file,
  /// and its forms as the IDE's C# parser turns them into CodeDom trees.</summary>
  public sealed class SampleProject
  {
    /// <summary>
    /// Compiled into bin/Sample.dll. ItemsPanel&lt;T&gt; is generic so that resolving generic types
    /// by name can be exercised.
    /// </summary>
    private const string Controls = @"namespace Sample.Controls
{
  public class ItemsPanel<T> : System.Windows.Forms.Panel { }
  public class Badge : System.Windows.Forms.Label { }
}";

    /// <summary>A 1×1 PNG.</summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public SampleProject()
    {
      Directory.CreateDirectory(Path.Combine(Folder, "bin"));
      Directory.CreateDirectory(Path.Combine(Folder, "Properties"));
      File.WriteAllText(ProjectFile, "<Project Sdk=\"Microsoft.NET.Sdk\" />");
      File.WriteAllText(Path.Combine(Folder, "Controls.cs"), Controls);
      // Paths are quoted because the temp folder may contain spaces.
      var mcs = Process.Start(new ProcessStartInfo("mcs", $"-target:library -r:System.Windows.Forms -out:\"{Assembly}\" \"{Path.Combine(Folder, "Controls.cs")}\"")
        { RedirectStandardOutput = true })!;
      // The output is reported only if the compile fails.
      var output = mcs.StandardOutput.ReadToEnd();
      mcs.WaitForExit();
      Assert.True(mcs.ExitCode == 0, output);
      File.WriteAllBytes(Path.Combine(Folder, "logo.png"), Png);
    }

    /// <summary>
    /// Initializers run before the constructor body, so the folder exists when the constructor
    /// writes into it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("winforms-project-").FullName;
    public string ProjectFile => Path.Combine(Folder, "Sample.csproj");
    public string Assembly => Path.Combine(Folder, "bin", "Sample.dll");

    /// <summary>The project's output assemblies, its file, and Properties/Resources.resx (no images yet).</summary>
    public WinFormsDesignerEnvironmentModel Environment => new WinFormsDesignerEnvironmentModel(
      new List<FilePath> { new FilePath(Assembly, false) }, new FilePath(ProjectFile, false),
      new List<ProjectResource> { new ProjectResource("Sample.Properties.Resources", Resx(), new FilePath("Properties/Resources.resx", true)) });

    /// <summary>A .resx file holding the images under their names.</summary>
    public static byte[] Resx(params (string Name, byte[] Png)[] images) => System.Text.Encoding.UTF8.GetBytes(
      "<?xml version=\"1.0\" encoding=\"utf-8\"?><root>" +
      "<resheader name=\"resmimetype\"><value>text/microsoft-resx</value></resheader>" +
      "<resheader name=\"version\"><value>2.0</value></resheader>" +
      "<resheader name=\"reader\"><value>System.Resources.ResXResourceReader, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>" +
      "<resheader name=\"writer\"><value>System.Resources.ResXResourceWriter, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>" +
      string.Concat(images.Select(image => $"<data name=\"{image.Name}\" type=\"System.Drawing.Bitmap, System.Drawing\" mimetype=\"application/x-microsoft.net.object.bytearray.base64\"><value>{Convert.ToBase64String(image.Png)}</value></data>")) +
      "</root>");

    /// <summary>Form1 of namespace Sample with the controls, each a field created, placed one under the other, named and
    /// added to the form, then the statements given, as InitializeComponent does.</summary>
    public static CodeCompileUnit Form(IEnumerable<(string Name, CodeTypeReference Type)> controls, params CodeStatement[] statements)
    {
      var form = new CodeTypeDeclaration("Form1") { IsPartial = true, BaseTypes = { new CodeTypeReference("System.Windows.Forms.Form") } };
      var initializeComponent = new CodeMemberMethod { Name = "InitializeComponent" };
      // y grows before it is used, so the first control sits at (12, 42) and the second at (12,
      // 72).
      var y = 12;
      foreach (var (name, type) in controls)
      {
        form.Members.Add(new CodeMemberField(type, name));
        initializeComponent.Statements.Add(new CodeAssignStatement(Field(name), new CodeObjectCreateExpression(type)));
        initializeComponent.Statements.Add(Set(Field(name), "Location", new CodeObjectCreateExpression("System.Drawing.Point", Value(12), Value(y += 30))));
        initializeComponent.Statements.Add(Set(Field(name), "Name", Value(name)));
        initializeComponent.Statements.Add(new CodeExpressionStatement(new CodeMethodInvokeExpression(
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), "Controls"), "Add", Field(name))));
      }
      // Extra statements follow every control's creation and addition to the form, and the form's
      // own Name is set last.
      initializeComponent.Statements.AddRange(statements);
      initializeComponent.Statements.Add(Set(new CodeThisReferenceExpression(), "Name", Value("Form1")));
      form.Members.Add(initializeComponent);
      return new CodeCompileUnit { Namespaces = { new CodeNamespace("Sample") { Types = { form } } } };
    }

    /// <summary>
    /// button1 is placed at (12, 42) and label1 at (12, 72) with the text "Hello".
    /// </summary>
    public static CodeCompileUnit ButtonAndLabel() => Form(new[] { ("button1", Type("System.Windows.Forms.Button")), ("label1", Type("System.Windows.Forms.Label")) },
      Set(Field("label1"), "Text", Value("Hello")));

    public static CodeTypeReference Type(string name) => new CodeTypeReference(name);

    public static CodeExpression Field(string name) => new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), name);

    public static CodeExpression Value(object value) => new CodePrimitiveExpression(value);

    public static CodeStatement Set(CodeExpression target, string property, CodeExpression value) =>
      new CodeAssignStatement(new CodePropertyReferenceExpression(target, property), value);
  }
}
