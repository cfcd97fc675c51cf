using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Application.changes;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.DocumentManagers;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug;
using JetBrains.Util;
using Xunit;

namespace Tests.CommonIde
{
  /// <summary>
  /// Checksums are expected to be hashes of the bytes on disk, BOM included, and not of the decoded
  /// text.
  /// </summary>
  public class DocumentChecksumsTests
  {
    [Fact]
    public void ChecksumOfADocumentIsTheHashOfItsFileBytes()
    {
      using var solutionFolder = new TestSolution();
      // 3000 lines with non-ASCII letters and a character outside the BMP (a surrogate pair in
      // UTF-16). Each line carries 0 to 49 trailing x's, so line lengths vary.
      var text = string.Join("\n", Enumerable.Range(0, 3000).Select(i => $"// line {i}: Grüße, 𝄞 {new string('x', i % 50)}"));
      // The same text is written three ways: UTF-8 with BOM, UTF-8 without, and UTF-16 with BOM.
      // Each file's hash differs, so a checksum of the text could not match all three.
      File.WriteAllBytes(Path.Combine(solutionFolder.ProjectFolder, "Bom.cs"), Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray());
      File.WriteAllBytes(Path.Combine(solutionFolder.ProjectFolder, "NoBom.cs"), Encoding.UTF8.GetBytes(text));
      File.WriteAllBytes(Path.Combine(solutionFolder.ProjectFolder, "Utf16.cs"), Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray());

      using var host = new HostEnvironment(HostEnvironment.PluginAssemblies);
      var solution = host.OpenSolution(solutionFolder.Folder);
      var cache = solution.GetComponent<IDocumentChecksumsCache>();
      var files = solution.GetAllProjects().Single().GetAllProjectFiles().Where(file => file.Location.Name.EndsWith(".cs")).ToList();
      Assert.Equal(3, files.Count);
      foreach (var file in files)
      {
        var document = solution.GetComponent<DocumentManager>().TryGetDocument(file);
        var bytes = File.ReadAllBytes(file.Location.FullPath);
        Assert.Equal(MD5.HashData(bytes), cache.GetOrCalculateChecksum(document, HashAlgorithms.Md5));
        Assert.Equal(SHA1.HashData(bytes), cache.GetOrCalculateChecksum(document, HashAlgorithms.Sha1));
        Assert.Equal(SHA256.HashData(bytes), cache.GetOrCalculateChecksum(document, HashAlgorithms.Sha256));
      }
    }

    [Fact]
    public void AnEditOrAFileChangedOnDiskGivesTheNewChecksum()
    {
      using var solutionFolder = new TestSolution();
      var path = Path.Combine(solutionFolder.ProjectFolder, "Program.cs");
      File.WriteAllText(path, "class Program { }");
      using var host = new HostEnvironment(HostEnvironment.PluginAssemblies);
      var solution = host.OpenSolution(solutionFolder.Folder);
      var cache = solution.GetComponent<IDocumentChecksumsCache>();
      var document = solution.GetComponent<DocumentManager>().TryGetDocument(solution.GetAllProjects().Single().GetAllProjectFiles().Single(file => file.Location.Name == "Program.cs"));
      Assert.Equal(SHA1.HashData(File.ReadAllBytes(path)), cache.GetOrCalculateChecksum(document, HashAlgorithms.Sha1));

      // Offsets 6 to 13 cover "Program" in "class Program { }", so the text becomes "class Edited
      // { }".
      document.ReplaceText(new TextRange(6, 13), "Edited");
      // After an edit the checksum follows the document text encoded as UTF-8, while the file on
      // disk still holds the old content.
      Assert.Equal(SHA1.HashData(Encoding.UTF8.GetBytes("class Edited { }")), cache.GetOrCalculateChecksum(document, HashAlgorithms.Sha1));

      var onDisk = SHA1.HashData(Encoding.UTF8.GetBytes("class OnDisk { }"));
      var reloaded = new TaskCompletionSource();
      using var changes = new LifetimeDefinition();
      // The reload from disk is asynchronous, so every change re-checks the checksum until it
      // matches the disk content.
      solution.GetComponent<ChangeManager>().Changed2.Advise(changes.Lifetime, _ =>
      {
        if (cache.GetOrCalculateChecksum(document, HashAlgorithms.Sha1).SequenceEqual(onDisk)) reloaded.TrySetResult();
      });
      File.WriteAllText(path, "class OnDisk { }");
      // The wait has a timeout, so a missed reload fails the test instead of hanging.
      Assert.True(reloaded.Task.Wait(TimeSpan.FromMinutes(1)), "the document was not reloaded from disk");

      // saved as many editors save: a new file moved over the old one
      onDisk = SHA1.HashData(Encoding.UTF8.GetBytes("class Moved { }"));
      // The first source has already completed. The handler captures the variables, not their
      // values, so reassigning reloaded and onDisk retargets it.
      reloaded = new TaskCompletionSource();
      File.WriteAllText(path + ".new", "class Moved { }");
      // Overwrite is true, so the existing file is replaced in one move.
      File.Move(path + ".new", path, true);
      Assert.True(reloaded.Task.Wait(TimeSpan.FromMinutes(1)), "the document was not reloaded when its file was replaced");
    }

    [Fact]
    public void StreamChecksumStartsFromTheBeginningAndRejectsAnUnknownAlgorithm()
    {
      using var solutionFolder = new TestSolution();
      using var host = new HostEnvironment(HostEnvironment.PluginAssemblies);
      var calculator = host.OpenSolution(solutionFolder.Folder).GetComponent<IDocumentChecksumsCalculator>();
      var stream = new MemoryStream(Encoding.UTF8.GetBytes("some text"));
      // Position is moved past the start, but ToArray ignores Position. The expected hash is
      // therefore of the whole buffer, and Checksum must read from the beginning.
      stream.Position = 4;
      Assert.Equal(SHA1.HashData(stream.ToArray()), calculator.Checksum(stream, HashAlgorithms.Sha1));
      // A fresh Guid is no known algorithm id.
      Assert.Throws<ApplicationException>(() => calculator.Checksum(stream, Guid.NewGuid()));
    }
  }
}
