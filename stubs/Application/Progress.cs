// Stand-in for the platform's progress indicators (JetBrains.Application.Progress): one that shows nothing.
namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator
  {
  }

  public sealed class NullProgressIndicator : IProgressIndicator
  {
    public static readonly IProgressIndicator Instance = new NullProgressIndicator();

    public static IProgressIndicator Create() => new NullProgressIndicator();
  }
}
