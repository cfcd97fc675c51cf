/*
 * Activates the tool window through one parameterless call.
 */
namespace DPA.Plugin.Interfaces {
  public interface IToolWindowActivator
  {
    void Activate();
  }
}
