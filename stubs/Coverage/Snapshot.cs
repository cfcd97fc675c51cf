// Stand-in for the coverage engine's snapshot storage: a snapshot holds, for each assembly measured, its types and methods
// with their statements (ranges from the assembly's PDB) and the hits each statement got, and, where tests were run one by
// one, which tests covered it. It is made from what coverlet measured (its Cobertura report: per-line hits of a test run)
// and saved to and read from an XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Util;

namespace JetBrains.velriRo.Engine
{
  public sealed class SnapshotDocument
  {
    public string Path;
    public Guid ChecksumAlgorithm;
    public byte[] Checksum;
  }

  public sealed class SnapshotStatement
  {
    public SnapshotDocument Document;
    public int StartLine, StartColumn, EndLine, EndColumn;
    public int Hits;
    /// <summary>The tests that covered the statement, where the run measured each test alone.</summary>
    public readonly HashSet<string> Tests = new HashSet<string>();
  }

  public sealed class SnapshotMethod
  {
    public string Name;
    public string Signature;
    public readonly List<SnapshotStatement> Statements = new List<SnapshotStatement>();
  }

  public sealed class SnapshotType
  {
    public string FullName;
    public readonly List<SnapshotMethod> Methods = new List<SnapshotMethod>();

    public string Namespace => FullName.LastIndexOf('.') is var dot && dot > 0 ? FullName.Substring(0, dot) : "";
    public string Name => FullName.Substring(FullName.LastIndexOf('.') + 1);
  }

  public sealed class SnapshotAssembly
  {
    public string Name;
    public string Path;
    public string TargetFramework;
    public readonly List<SnapshotDocument> Documents = new List<SnapshotDocument>();
    public readonly List<SnapshotType> Types = new List<SnapshotType>();
  }

  public sealed class CoverageSnapshot
  {
    public readonly List<SnapshotAssembly> Assemblies = new List<SnapshotAssembly>();
    /// <summary>The tests that were run (their ids), with whether each passed.</summary>
    public readonly Dictionary<string, bool> Tests = new Dictionary<string, bool>();

    public IEnumerable<SnapshotStatement> Statements =>
      Assemblies.SelectMany(a => a.Types).SelectMany(t => t.Methods).SelectMany(m => m.Statements);

    /// <summary>Adds what a coverlet run measured: per-line hits by document, for the assemblies found in the folders given.</summary>
    /// <param name="coveringTest">the test that alone made this run, if one did</param>
    public void AddCoberturaReport(string coberturaPath, IEnumerable<string> assemblyFolders, string targetFramework, string coveringTest = null)
    {
      var report = XDocument.Load(coberturaPath);
      var sources = report.Descendants("source").Select(s => s.Value).ToList();
      foreach (var package in report.Descendants("package"))
      {
        var name = (string) package.Attribute("name");
        var assemblyPath = assemblyFolders.Select(folder => System.IO.Path.Combine(folder, name + ".dll")).FirstOrDefault(File.Exists);
        if (assemblyPath == null) continue;
        AddAssembly(assemblyPath, targetFramework, out var assembly);
        foreach (var @class in package.Descendants("class"))
        {
          var file = (string) @class.Attribute("filename");
          var fullPath = System.IO.Path.IsPathRooted(file) ? file : sources.Select(s => System.IO.Path.Combine(s, file)).FirstOrDefault(File.Exists) ?? file;
          foreach (var line in @class.Elements("lines").Elements("line"))
          {
            var number = (int) line.Attribute("number");
            var hits = (int) line.Attribute("hits");
            foreach (var statement in assembly.Types.SelectMany(t => t.Methods).SelectMany(m => m.Statements)
                       .Where(s => s.StartLine == number && SamePath(s.Document.Path, fullPath)))
            {
              statement.Hits += hits;
              if (coveringTest != null && hits > 0) statement.Tests.Add(coveringTest);
            }
          }
        }
      }
    }

    /// <summary>Adds the hits of another snapshot of the same builds, made by a run of the tests (one test alone, or those a
    /// run measured as one): the statements it hit are the tests'.</summary>
    /// <param name="ignoreTargetFrameworks">whether an assembly is matched by its name alone, whatever framework it was built for</param>
    public void AddSnapshot(CoverageSnapshot other, bool ignoreTargetFrameworks, params string[] coveringTests)
    {
      foreach (var test in coveringTests) Tests[test] = true;
      foreach (var assembly in other.Assemblies)
      {
        bool Same(SnapshotAssembly a) => a.Name == assembly.Name && (ignoreTargetFrameworks || a.TargetFramework == assembly.TargetFramework);
        if (!Assemblies.Any(Same)) AddAssembly(assembly.Path, assembly.TargetFramework, out _);
        var mine = Assemblies.First(Same);
        foreach (var type in assembly.Types)
        foreach (var method in type.Methods)
        {
          var statements = mine.Types.FirstOrDefault(t => t.FullName == type.FullName)?.Methods.FirstOrDefault(m => m.Name == method.Name)?.Statements;
          if (statements == null) continue;
          foreach (var statement in method.Statements.Where(s => s.Hits > 0))
          foreach (var target in statements.Where(s => s.StartLine == statement.StartLine && s.StartColumn == statement.StartColumn &&
                                                      s.EndLine == statement.EndLine && s.EndColumn == statement.EndColumn))
          {
            target.Hits += statement.Hits;
            target.Tests.UnionWith(coveringTests);
          }
        }
      }
    }

    /// <summary>Drops the coverage of the tests: a statement that only they covered is not covered any more.</summary>
    public void RemoveTests(Func<string, bool> removed)
    {
      foreach (var test in Tests.Keys.Where(removed).ToList()) Tests.Remove(test);
      foreach (var statement in Statements)
        if (statement.Tests.RemoveWhere(test => removed(test)) > 0 && statement.Tests.Count == 0) statement.Hits = 0;
    }

    /// <summary>Takes the assembly's statements (not covered yet) into the snapshot, unless it is there already as built.</summary>
    /// <returns>whether an older build of it was there, whose data is dropped</returns>
    public bool AddAssembly(string assemblyPath, string targetFramework, out SnapshotAssembly assembly)
    {
      var name = System.IO.Path.GetFileNameWithoutExtension(assemblyPath);
      assembly = Assemblies.FirstOrDefault(a => a.Name == name && a.TargetFramework == targetFramework);
      var checksums = DocumentChecksums(assemblyPath);
      if (assembly != null && assembly.Documents.Select(d => d.Checksum.ToHexString()).SequenceEqual(checksums)) return false;
      var replaced = assembly != null && Assemblies.Remove(assembly);
      // the tests that covered the old build's code have no coverage of the new one
      if (replaced) foreach (var test in assembly.Types.SelectMany(t => t.Methods).SelectMany(m => m.Statements).SelectMany(st => st.Tests).ToList()) Tests.Remove(test);
      Assemblies.Add(assembly = new SnapshotAssembly { Name = name, Path = assemblyPath, TargetFramework = targetFramework });
      ReadStatements(assembly);
      return replaced;
    }

    /// <summary>The checksums of the sources the assembly was built from, as its PDB holds them.</summary>
    private static IEnumerable<string> DocumentChecksums(string assemblyPath)
    {
      var path = FileSystemPath.Parse(assemblyPath);
      var debugData = PdbReader.ReadPdb(path.ChangeExtension(".pdb"))?.DebugData ??
                      PdbReader.ReadPdb(path, JetBrains.Metadata.Utils.PE.Directories.DebugInfoType.PortablePdb);
      return debugData?.Documents.Select(d => d.Checksum.ToHexString()).ToList() ?? new List<string>();
    }

    private static bool SamePath(string a, string b) => string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.Ordinal);

    /// <summary>The statements of each method: its sequence points in the PDB, hidden ones left out.</summary>
    private static void ReadStatements(SnapshotAssembly assembly)
    {
      var assemblyPath = FileSystemPath.Parse(assembly.Path);
      var debugData = PdbReader.ReadPdb(assemblyPath.ChangeExtension(".pdb"))?.DebugData ??
                      PdbReader.ReadPdb(assemblyPath, JetBrains.Metadata.Utils.PE.Directories.DebugInfoType.PortablePdb);
      if (debugData == null) return;
      var documents = debugData.Documents.ToDictionary(d => d.Index, d => new SnapshotDocument { Path = d.URL, ChecksumAlgorithm = d.ChecksumAlgorithmId, Checksum = d.Checksum });
      assembly.Documents.AddRange(documents.Values);
      using (var stream = File.OpenRead(assembly.Path))
      using (var peReader = new PEReader(stream))
      {
        var metadata = peReader.GetMetadataReader();
        foreach (var method in debugData.Methods)
        {
          var points = method.SequencePoints.Where(p => !p.IsHidden).ToList();
          if (points.Count == 0) continue;
          var definition = metadata.GetMethodDefinition(MetadataTokens.MethodDefinitionHandle((int) (method.Token.Value & 0xFFFFFF)));
          var typeName = TypeName(metadata, definition.GetDeclaringType(), out var generatedIn);
          var type = assembly.Types.FirstOrDefault(t => t.FullName == typeName);
          if (type == null) assembly.Types.Add(type = new SnapshotType { FullName = typeName });
          var snapshotMethod = new SnapshotMethod { Name = generatedIn ?? metadata.GetString(definition.Name), Signature = "" };
          snapshotMethod.Statements.AddRange(points.Select(p => new SnapshotStatement
          {
            Document = documents[p.DocumentIndex], StartLine = p.StartLine, StartColumn = p.StartColumn, EndLine = p.EndLine, EndColumn = p.EndColumn
          }));
          var existing = type.Methods.FirstOrDefault(m => m.Name == snapshotMethod.Name);
          if (existing != null) existing.Statements.AddRange(snapshotMethod.Statements);
          else type.Methods.Add(snapshotMethod);
        }
      }
    }

    /// <summary>The type's full name; a compiler-generated type (lambdas, iterators) counts as the type it is nested in.</summary>
    private static string TypeName(MetadataReader metadata, TypeDefinitionHandle handle, out string generatedIn)
    {
      generatedIn = null;
      var type = metadata.GetTypeDefinition(handle);
      var name = metadata.GetString(type.Name);
      while (name.Contains("<") && type.IsNested)
      {
        if (generatedIn == null && name.StartsWith("<") && name.IndexOf('>') > 1) generatedIn = name.Substring(1, name.IndexOf('>') - 1);
        type = metadata.GetTypeDefinition(type.GetDeclaringType());
        name = metadata.GetString(type.Name);
      }
      while (type.IsNested)
      {
        type = metadata.GetTypeDefinition(type.GetDeclaringType());
        name = metadata.GetString(type.Name) + "+" + name;
      }
      var ns = metadata.GetString(type.Namespace);
      return ns.Length == 0 ? name : ns + "." + name;
    }

    public void Save(string path)
    {
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
      new XElement("CoverageSnapshot",
        Tests.Select(t => new XElement("Test", new XAttribute("Id", t.Key), new XAttribute("Passed", t.Value))),
        Assemblies.Select(a => new XElement("Assembly", new XAttribute("Name", a.Name), new XAttribute("Path", a.Path), new XAttribute("TargetFramework", a.TargetFramework),
          a.Documents.Select((d, i) => new XElement("Document", new XAttribute("Id", i), new XAttribute("Path", d.Path),
            new XAttribute("ChecksumAlgorithm", d.ChecksumAlgorithm), new XAttribute("Checksum", d.Checksum.ToHexString()))),
          a.Types.Select(t => new XElement("Type", new XAttribute("Name", t.FullName),
            t.Methods.Select(m => new XElement("Method", new XAttribute("Name", m.Name),
              m.Statements.Select(s => new XElement("Statement", new XAttribute("Document", a.Documents.IndexOf(s.Document)),
                new XAttribute("StartLine", s.StartLine), new XAttribute("StartColumn", s.StartColumn),
                new XAttribute("EndLine", s.EndLine), new XAttribute("EndColumn", s.EndColumn), new XAttribute("Hits", s.Hits),
                new XAttribute("Tests", string.Join(";", s.Tests)))))))))))
        .Save(path);
    }

    public static CoverageSnapshot Load(string path)
    {
      var snapshot = new CoverageSnapshot();
      var root = XDocument.Load(path).Root;
      foreach (var test in root.Elements("Test")) snapshot.Tests[(string) test.Attribute("Id")] = (bool) test.Attribute("Passed");
      foreach (var a in root.Elements("Assembly"))
      {
        var assembly = new SnapshotAssembly { Name = (string) a.Attribute("Name"), Path = (string) a.Attribute("Path"), TargetFramework = (string) a.Attribute("TargetFramework") };
        assembly.Documents.AddRange(a.Elements("Document").Select(d => new SnapshotDocument
        {
          Path = (string) d.Attribute("Path"), ChecksumAlgorithm = (Guid) d.Attribute("ChecksumAlgorithm"),
          Checksum = Enumerable.Range(0, ((string) d.Attribute("Checksum")).Length / 2).Select(i => Convert.ToByte(((string) d.Attribute("Checksum")).Substring(i * 2, 2), 16)).ToArray()
        }));
        foreach (var t in a.Elements("Type"))
        {
          var type = new SnapshotType { FullName = (string) t.Attribute("Name") };
          foreach (var m in t.Elements("Method"))
          {
            var method = new SnapshotMethod { Name = (string) m.Attribute("Name"), Signature = "" };
            foreach (var s in m.Elements("Statement"))
            {
              var statement = new SnapshotStatement
              {
                Document = assembly.Documents[(int) s.Attribute("Document")], StartLine = (int) s.Attribute("StartLine"), StartColumn = (int) s.Attribute("StartColumn"),
                EndLine = (int) s.Attribute("EndLine"), EndColumn = (int) s.Attribute("EndColumn"), Hits = (int) s.Attribute("Hits")
              };
              foreach (var id in ((string) s.Attribute("Tests")).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) statement.Tests.Add(id);
              method.Statements.Add(statement);
            }
            type.Methods.Add(method);
          }
          assembly.Types.Add(type);
        }
        snapshot.Assemblies.Add(assembly);
      }
      return snapshot;
    }
  }
}
