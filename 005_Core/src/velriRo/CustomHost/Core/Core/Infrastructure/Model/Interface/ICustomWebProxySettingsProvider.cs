using JetBrains.velriRo.Workspace.Contract.Infrastructure;

namespace JetBrains.velriRo.Interactive.Core.Infrastructure.Model.Interface
{
  /// <summary>The web proxy the HTML report's page loads its scripts through.</summary>
  public interface ICustomWebProxySettingsProvider
  {
    CustomWebProxySettings GetSettings();
  }
}
