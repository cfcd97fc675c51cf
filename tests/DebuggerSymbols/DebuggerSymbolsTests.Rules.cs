using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.PdbSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Xunit;

namespace Tests.DebuggerSymbols
{
  /// <summary>The rules and error paths the jobs rest on.</summary>
  public partial class DebuggerSymbolsTests
  {
    /// <summary>
    /// Gives null when the assembly has no symbols of the kind asked for, or none that match its
    /// build.
    /// </summary>
    private SymbolsData ReadSymbols(SampleAssembly sample, DebugSymbolsKind kind) =>
      new ManagedPdbSymbolReaderFactory(Lifetime).TryCreateManagedSymbolReaderForAssembly(Lifetime, FileSystemPath.Parse(sample.AssemblyPath), myPaths, kind);

    [Fact]
    public void BreakpointsMoveToTheNearestCodeLineAndPickTheMethodOfTheColumn()
    {
      using var sample = new SampleAssembly();
      var reader = ReadSymbols(sample);
      var document = reader.GetDocuments().Single();
      var inc = sample.MethodToken("Inc");

      // A blank line resolves to the nearest code line, the return in Add.
      var (method, points) = document.ResolveBestMethodAndSequencePoints(SampleAssembly.BlankLine, 0, false).Single();
      Assert.Equal(SampleAssembly.AddReturnLine, points.Single().StartLine);

      // Column 0 of the lambda line picks the enclosing Inc, the body's column picks the lambda,
      // and true returns both.
      Assert.Equal(inc, document.ResolveBestMethodAndSequencePoints(SampleAssembly.LambdaLine, 0, false).Single().Item1.Token);
      var lambda = document.ResolveBestMethodAndSequencePoints(SampleAssembly.LambdaLine, SampleAssembly.LambdaBodyColumn, false).Single();
      Assert.NotEqual(inc, lambda.Item1.Token);
      Assert.Equal(SampleAssembly.LambdaBodyColumn, lambda.Item2.Single().StartColumn);
      Assert.Equal(2, document.ResolveBestMethodAndSequencePoints(SampleAssembly.LambdaLine, 0, true).Count());
      Assert.Empty(document.ResolveBestMethodAndSequencePoints(1, 0, false));

      // stepping: an active statement moved by an edit gets the offset of the statement after it
      var returnPoint = points.Single();
      // The next statement's offset is that of the first sequence point after the return.
      var next = method.SequencePoints.First(sp => sp.Offset > returnPoint.Offset).Offset;
      var instruction = new InstructionId(new ActiveMethod(Guid.Empty, method.Token, 1), returnPoint.Offset);
      // A leaf frame keeps its offset and reports no update; MethodUpToDate moves it to the next
      // statement.
      Assert.False(new ActiveStatementDelta(1, instruction, default, ActiveStatementFlags.IsLeafFrame).Update(reader));
      Assert.Equal(returnPoint.Offset, instruction.NextIlOffset);
      Assert.True(new ActiveStatementDelta(1, instruction, default, ActiveStatementFlags.MethodUpToDate).Update(reader));
      Assert.Equal(next, instruction.NextIlOffset);
    }

    [Fact]
    public void SymbolsAreReadFromAnEmbeddedPdbButNotFromAPdbOfAnotherBuild()
    {
      using (var embedded = new SampleAssembly(embedPdb: true))
      {
        var data = ReadSymbols(embedded, DebugSymbolsKind.Any);
        Assert.Equal(SampleAssembly.AddReturnLine, data.Reader.GetMethod(embedded.MethodToken("Add")).SequencePoints[1].StartLine);
        // Symbols holds the embedded PDB's raw bytes, checked here by their first four.
        Assert.Equal("BSJB", System.Text.Encoding.ASCII.GetString(data.Symbols, 0, 4));
        // An embedded PDB is not an MDB, so MdbOnly finds nothing.
        Assert.Null(ReadSymbols(embedded, DebugSymbolsKind.MdbOnly));
      }

      using var sample = new SampleAssembly();
      using var other = new SampleAssembly();
      // A PDB from another build of the same source yields null rather than wrong lines.
      File.Copy(Path.ChangeExtension(other.AssemblyPath, ".pdb"), Path.ChangeExtension(sample.AssemblyPath, ".pdb"), true);
      Assert.Null(ReadSymbols(sample, DebugSymbolsKind.Any));
    }

    private sealed class MapResolver : ISymbolToUserPathResolver
    {
      public int Priority { get; set; }
      public ISignal<Unit> Changed { get; } = new Signal<Unit>();
      public Dictionary<string, string> Map { get; } = new();
      /// <summary>
      /// Gives null for a URL with no entry in the map.
      /// </summary>
      public string TryResolve(ISymbolUrl url) => Map.TryGetValue(url.OriginUrl, out var path) ? path : null;
    }

    private sealed class ResolvingManager : PathResolutionManager
    {
      public ResolvingManager(Lifetime lifetime, params ISymbolToUserPathResolver[] resolvers)
        : base(JetBrains.Util.Logging.Logger.GetLogger<ResolvingManager>(), lifetime, resolvers, EmptyList<IUserPathToSymbolResolver>.Instance)
      {
      }
    }

    [Fact]
    public void UrlsResolveByTheFirstResolverOfPriorityUntilOneChangesAndByTheLongestCommonTail()
    {
      var low = new MapResolver { Priority = 1, Map = { ["/_/App/Program.cs"] = "/low/App/Program.cs" } };
      var high = new MapResolver { Priority = 2, Map = { ["/_/App/Program.cs"] = "/high/App/Program.cs" } };
      var manager = new ResolvingManager(Lifetime, low, high);
      var url = manager.CreateManagedSymbolUrlFrom("/_/App/Program.cs", null);

      // The higher priority wins, and its answer stays cached until its Changed fires, even after
      // its map is cleared.
      Assert.Equal("/high/App/Program.cs", manager.TryResolve(url).Path);
      high.Map.Clear();
      Assert.Equal("/high/App/Program.cs", manager.TryResolve(url).Path);
      high.Changed.Fire();
      Assert.Equal("/low/App/Program.cs", manager.TryResolve(url).Path);

      var urls = new[] { @"C:\build\Lib\Program.cs", @"C:\build\App\Program.cs", "/_/App/Other.cs" }.Select(u => myPaths.CreateManagedSymbolUrlFrom(u, null));
      var resolver = myPaths.CreateUserPathToSymbolResolver(Lifetime, urls.ToList());
      // A user path matches by the longest common tail: App/Program.cs beats Lib/Program.cs,
      // across mixed separators.
      Assert.Equal(@"C:\build\App\Program.cs", resolver.TryResolve(myPaths.CreateUserPathFrom("/home/me/App/Program.cs")).OriginUrl);
      // No URL ends in Missing.cs, so nothing resolves.
      Assert.Null(resolver.TryResolve(myPaths.CreateUserPathFrom("/home/me/App/Missing.cs")));
    }
  }
}
