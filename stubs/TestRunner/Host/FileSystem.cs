// Stand-in for the test runner's access to the IDE's files (JetBrains.ReSharper.TestRunner.Implementation): nothing
// here asks the IDE for files, so these hold nothing.
namespace JetBrains.ReSharper.TestRunner.Implementation
{
  public sealed class FileSystem
  {
  }

  public sealed class FileSystemCallbacks
  {
  }
}
