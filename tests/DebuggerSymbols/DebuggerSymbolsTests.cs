using System;
using System.IO;
using System.Linq;
using Debugger.Common.BuildScript;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.PdbSymbols;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Build;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Tests.DebuggerSymbols
{
  public partial class DebuggerSymbolsTests : IDisposable
  {
    /// <summary>
    /// Terminated in Dispose, which ends every lifetime-bound object the tests create, so each test
    /// gets fresh state.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition = new LifetimeDefinition();
    private Lifetime Lifetime => myLifetimeDefinition.Lifetime;
    private readonly IPathResolutionManager myPaths;

    public DebuggerSymbolsTests()
    {
      myPaths = PathResolutionManager.CreateDefault(JetBrains.Util.Logging.Logger.GetLogger<DebuggerSymbolsTests>(), Lifetime);
    }

    public void Dispose() => myLifetimeDefinition.Terminate();

    /// <summary>
    /// The factory defaults to the portable PDB one; the result is null when the factory creates no
    /// reader for the assembly.
    /// </summary>
    private IManagedSymbolReader ReadSymbols(SampleAssembly sample, IManagedSymbolReaderFactory factory = null) =>
      (factory ?? new ManagedPdbSymbolReaderFactory(Lifetime))
      .TryCreateManagedSymbolReaderForAssembly(Lifetime, FileSystemPath.Parse(sample.AssemblyPath), myPaths)?.Reader;

    [Fact]
    public void ReadsThePortablePdbAndBindsALineBreakpointToTheMethodAndILOffset()
    {
      using var sample = new SampleAssembly();
      var reader = ReadSymbols(sample);

      Assert.Equal(SymbolsType.PortablePdb, reader.SymbolsType);
      var document = Assert.Single(reader.GetDocuments());
      Assert.Equal(sample.SourcePath, document.Url.OriginUrl);
      var add = reader.GetMethod(sample.MethodToken("Add"));
      Assert.Same(document, Assert.Single(add.Documents));
      Assert.Equal(new[] { 7, SampleAssembly.AddReturnLine, 11 }, add.SequencePoints.Select(sp => sp.StartLine));
      Assert.Contains("System", add.GetImports().Select(import => import.Namespace));
      Assert.Equal(new[] { sample.SourcePath }, ManagedSymbolReaderUtil.GetAllDocumentNamesForDirectory(FileSystemPath.Parse(sample.Folder)));

      var (method, points) = Assert.Single(document.ResolveBestMethodAndSequencePoints(SampleAssembly.AddReturnLine, 0, false));
      Assert.Equal(sample.MethodToken("Add"), method.Token);
      var point = Assert.Single(points);
      Assert.Equal(1, point.Offset); // after the nop of `{`
      // Offset 2 lies inside the point that starts at offset 1, so looking up by IL offset gives
      // the same point back.
      Assert.Same(point, method.GetSequencePoint((uint)point.Offset + 1, false));
    }

    [Fact]
    public void ResolvesThePdbDocumentUrlToTheUsersFileAlsoThroughASymlink()
    {
      using var sample = new SampleAssembly();
      var link = Path.Combine(Path.GetTempPath(), "debugger-symbols-link-" + Guid.NewGuid().ToString("N"));
      Directory.CreateSymbolicLink(link, sample.Folder);
      try
      {
        var reader = ReadSymbols(sample);
        var document = reader.GetDocuments().Single();

        Assert.Same(document, reader.GetDocument(myPaths.CreateUserPathFrom(sample.SourcePath)));
        // The link points at the sample folder, so the file reached through it must give the same
        // document.
        Assert.Same(document, reader.GetDocument(myPaths.CreateUserPathFrom(Path.Combine(link, "Calc.cs"))));
        Assert.True(DebugPathsUtils.ResolveUserPathOrConvertUrl(document.Url).Match(myPaths.CreateUserPathFrom(Path.Combine(link, "Calc.cs"))));
        // A file with the same name in another folder gives no document.
        Assert.Null(reader.GetDocument(myPaths.CreateUserPathFrom(Path.Combine(Path.GetTempPath(), "Calc.cs"))));
      }
      finally
      {
        // Runs before the sample's Dispose at the end of the method; deleting it without recursion
        // removes only the link, not the sample folder behind it.
        Directory.Delete(link);
      }
    }

    [Fact]
    public void TheRoslynMetadataCacheGivesAReferenceThatACompilationAccepts()
    {
      using var sample = new SampleAssembly();
      var cache = new RoslynMetadataReferenceCache(Lifetime);

      var reference = cache.GetMetadataReference(Lifetime, FileSystemPath.Parse(sample.AssemblyPath));

      Assert.Equal(sample.AssemblyPath, reference.FilePath);
      var user = CSharpCompilation.Create("User", new[] { CSharpSyntaxTree.ParseText("class User { int M() => Sample.Calc.Add(1, 2); }") },
        SampleAssembly.FrameworkReferences().Append(reference), new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
      Assert.Empty(user.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
      // A path with no file behind it gives null rather than throwing.
      Assert.Null(cache.GetMetadataReference(Lifetime, FileSystemPath.Parse(sample.AssemblyPath + ".missing")));
    }

    [Fact]
    public void OffWindowsTheNativeReaderFactoryFallsBackToThePortableReader()
    {
      using var sample = new SampleAssembly();

      var reader = ReadSymbols(sample, new SymManagedReaderFactory(Lifetime));

      Assert.IsType<ManagedPdbSymbolReader>(reader);
      // Index 1 is the second of Add's three sequence points, the return line.
      Assert.Equal(SampleAssembly.AddReturnLine, reader.GetMethod(sample.MethodToken("Add")).SequencePoints[1].StartLine);
    }

    [Fact]
    public void TheLicenseBuildStepGivesTheLicensesOfTheDebuggerLibraries()
    {
      var licenses = BuildStepRunner.Run(typeof(DebuggerLicenseProvider).Assembly).OfType<SubplatformThirdPartyLicenseInfo>().ToList();

      // The order is compared too, so the license entries must come in this order.
      Assert.Equal(new[] { "Microsoft.DiaSymReader.Native", "Mono.Debugger.Libs" }, licenses.Select(l => l.Entry.LibraryName));
      Assert.All(licenses, l => Assert.Equal("ReSharperAutomationTools/External/DebuggerLibs", l.SubplatformName.ToString()));
      Assert.Contains(licenses[0].Files, f => f.Name == "Microsoft.DiaSymReader.Native.amd64.dll");
    }
  }
}
