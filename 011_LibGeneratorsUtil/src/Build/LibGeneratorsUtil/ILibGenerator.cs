/*
 * Declares a generator contract with one parameterless method returning a boolean.
 */
namespace JetBrains.ReSharper.Build.Tools
{
  public interface ILibGenerator
  {
    bool Generate();
  }
}
