using System;
using System.IO;

namespace Tests
{
  /// <summary>A solution in a temp folder: a .sln naming one project, whose folder the test fills.</summary>
  public sealed class TestSolution : IDisposable
  {
    public TestSolution()
    {
      // A fresh name per instance, so parallel tests never share a folder.
      Folder = Path.Combine(Path.GetTempPath(), "plugins-tests-" + Guid.NewGuid().ToString("N"));
      ProjectFolder = Path.Combine(Folder, "App");
      Directory.CreateDirectory(ProjectFolder);
      // The .sln names the single project App by a Windows-style relative path.
      File.WriteAllText(Path.Combine(Folder, "Sample.sln"),
        "Microsoft Visual Studio Solution File, Format Version 12.00\n" +
        "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{8A1D3C52-1F7B-4E0C-9E43-7A2C7A3F0001}\"\nEndProject\n");
      File.WriteAllText(Path.Combine(ProjectFolder, "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
    }

    public string Folder { get; }
    public string ProjectFolder { get; }

    /// <summary>
    /// Removes the solution together with whatever the test put in the project folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
  }
}
