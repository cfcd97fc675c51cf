// Stand-in for the test runner's helpers (JetBrains.ReSharper.TestRunner.Extensions).
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JetBrains.ReSharper.TestRunner.Extensions
{
  public static class TaskEx
  {
    public static Task Delay(int millisecondsDelay, CancellationToken cancellationToken) => Task.Delay(millisecondsDelay, cancellationToken);
  }

  public static class PathExtensions
  {
    /// <summary>The directory path, ending with a separator.</summary>
    public static string EnsureWellformedDirectoryPath(this string path) =>
      path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
  }

  public static class AppDomainExtensions
  {
    /// <summary>Creates the object in the domain from its type's assembly file, and gives its proxy.</summary>
    public static T CreateAndUnwrapFrom<T>(this AppDomain domain, params object[] args) => (T) domain.CreateInstanceFromAndUnwrap(
      typeof(T).Assembly.Location, typeof(T).FullName, false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
      null, args, null, null);
  }
}
