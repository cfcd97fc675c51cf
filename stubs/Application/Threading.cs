// Stand-in for the platform's shell locks component (JetBrains.Application.Threading).
namespace JetBrains.Application.Threading
{
  public interface IShellLocks { }

  [ShellComponent]
  public class ShellLocks : IShellLocks { }
}
