namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  /// <summary>Whether the user changed the form since the state was cleared.</summary>
  public interface IDesignerChangeService
  {
    bool DesignerStateChanged { get; }

    void ClearState();
  }
}
