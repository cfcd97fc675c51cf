using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace Tests.DebuggerSymbols
{
  /// <summary>A small assembly compiled by Roslyn in a temp folder from a source file there, with a portable PDB.</summary>
  public sealed class SampleAssembly : IDisposable
  {
    public const string Source = @"using System;
namespace Sample
{
  public static class Calc
  {
    public static int Add(int a, int b)
    {


      return a + b;
    }

    public static Func<int, int> Inc()
    {
      Func<int, int> f = x => x + 1;
      return f;
    }
  }
}
";
    /// <summary>
    /// Source lines are 1-based: 10 is `return a + b;`, 9 is blank, 15 holds the lambda. Column 31
    /// is the `x` of `x + 1` (6 spaces plus `Func&lt;int, int&gt; f = x =&gt; ` take 30
    /// characters).
    /// </summary>
    public const int AddReturnLine = 10, BlankLine = 9, LambdaLine = 15, LambdaBodyColumn = 31;

    public SampleAssembly(bool embedPdb = false, string folder = null)
    {
      Folder = folder ?? Path.Combine(Path.GetTempPath(), "debugger-symbols-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Folder);
      SourcePath = Path.Combine(Folder, "Calc.cs");
      AssemblyPath = Path.Combine(Folder, "Sample.dll");
      // Written to disk so the document path in the PDB names an existing file.
      File.WriteAllText(SourcePath, Source);

      // The path becomes the PDB document's URL. Roslyn needs an encoding on the text to emit
      // debug information for it.
      var tree = CSharpSyntaxTree.ParseText(SourceText.From(Source, Encoding.UTF8), path: SourcePath);
      var compilation = CSharpCompilation.Create("Sample", new[] { tree }, FrameworkReferences(),
        new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
      var format = embedPdb ? DebugInformationFormat.Embedded : DebugInformationFormat.PortablePdb;
      using var pe = File.Create(AssemblyPath);
      // An embedded PDB has no stream of its own, so null is passed then.
      using var pdb = embedPdb ? null : File.Create(Path.ChangeExtension(AssemblyPath, ".pdb"));
      var result = compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: format, pdbFilePath: Path.ChangeExtension(AssemblyPath, ".pdb")));
      if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics));
    }

    public string Folder { get; }
    public string SourcePath { get; }
    public string AssemblyPath { get; }

    /// <summary>The token of the method as the assembly's metadata has it.</summary>
    public uint MethodToken(string name)
    {
      using var peReader = new PEReader(File.OpenRead(AssemblyPath));
      var reader = peReader.GetMetadataReader();
      // Single throws when no method or more than one has the name.
      return (uint)MetadataTokens.GetToken(reader.MethodDefinitions.Single(h => reader.GetString(reader.GetMethodDefinition(h).Name) == name));
    }

    /// <summary>
    /// References come from the running runtime's trusted platform assemblies, only the System.*
    /// ones and netstandard.dll.
    /// </summary>
    public static IEnumerable<MetadataReference> FrameworkReferences() =>
      ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
      .Where(path => Path.GetFileName(path).StartsWith("System.") || Path.GetFileName(path) == "netstandard.dll")
      .Select(path => MetadataReference.CreateFromFile(path));

    public void Dispose() => Directory.Delete(Folder, true);
  }
}
