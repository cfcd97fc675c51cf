using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.EditAndContinue;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Xunit;

namespace Tests.DebuggerSymbols
{
  public class EditAndContinueTests
  {
    /// <summary>Roslyn's Edit &amp; Continue delta of the sample with a new body of Add.</summary>
    private static byte[] EmitAddUpdate(SampleAssembly sample)
    {
      var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug);
      // Same path and encoding as SampleAssembly uses, so this compilation matches the DLL on disk
      // that the baseline reads.
      CSharpCompilation Compile(string source) => CSharpCompilation.Create("Sample",
        new[] { CSharpSyntaxTree.ParseText(source, path: sample.SourcePath, encoding: System.Text.Encoding.UTF8) }, SampleAssembly.FrameworkReferences(), options);
      var before = Compile(SampleAssembly.Source);
      var after = Compile(SampleAssembly.Source.Replace("return a + b;", "return b + a;"));
      // The baseline comes from the emitted DLL's metadata; both debug-information callbacks only
      // return default.
      var baseline = EmitBaseline.CreateInitialBaseline(before, ModuleMetadata.CreateFromFile(sample.AssemblyPath),
        _ => default, _ => default, hasPortableDebugInformation: true);
      IMethodSymbol Add(Compilation c) => c.GetTypeByMetadataName("Sample.Calc").GetMembers("Add").OfType<IMethodSymbol>().Single();
      using var metadata = new MemoryStream();
      // Only the metadata delta is kept; the IL and PDB deltas go to streams that are dropped.
      var result = after.EmitDifference(baseline, new[] { new SemanticEdit(SemanticEditKind.Update, Add(before), Add(after)) },
        _ => false, metadata, new MemoryStream(), new MemoryStream());
      Assert.True(result.Success, string.Join("\n", result.Diagnostics));
      return metadata.ToArray();
    }

    [Fact]
    public void AMetadataDeltaOfTheModulesGenerationIsAppliedOnce()
    {
      using var sample = new SampleAssembly();
      var location = FileSystemPath.Parse(sample.AssemblyPath);
      var bytes = File.ReadAllBytes(sample.AssemblyPath);
      var assembly = new MetadataAssembly(new ILReaderMetadataAccess(new MemoryStream(bytes), location, DateTime.Now, JetFunc.True), location);
      var module = new DebuggerModuleMetadata(assembly, bytes, true, location);
      var changes = 0;
      // Counts each MetadataChanged event, so a delta applied a second time shows up as an extra
      // change.
      module.MetadataChanged.Advise(JetBrains.Lifetimes.Lifetime.Eternal, _ => changes++);
      using (var cookie = module.CreateImageBodyReader())
        Assert.NotNull(cookie.Reader);

      var delta = EmitAddUpdate(sample);
      module.ApplyDelta(new MemoryStream(delta));
      module.ApplyDelta(new MemoryStream(delta)); // its base is no longer the module's generation

      Assert.Equal(1, changes);
      Assert.Equal(1, ((IEncMetadataAccess)module.MetadataAssembly.MetadataAccess).Generation);
      Assert.False(module.IsFullAssembly);
      // After the delta, Bytes is the original PE's metadata header followed by the delta's bytes,
      // e.g. header plus the delta array end to end.
      Assert.Equal(module.OriginalPeFile.MetadataHeader.Concat(delta), module.Bytes);
      // Once a delta is applied, there is no image body reader any more.
      using (var cookie = module.CreateImageBodyReader())
        Assert.Null(cookie.Reader);
    }
  }
}
