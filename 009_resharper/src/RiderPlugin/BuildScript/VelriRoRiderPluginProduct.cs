using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.BuildScript
{
  /// <summary>The coverage plug-in as a product bundled with Rider.</summary>
  public static class VelriRoRiderPluginProduct
  {
    /// <summary>The package that holds the plug-in's binaries.</summary>
    public static readonly SubplatformName ThisSubplatformName = new SubplatformName((RelativePath)"velriRo" / "Rider" / "Plugin");

    /// <summary>The folder copied into Rider.</summary>
    public static readonly RelativePath DotFilesFolder = "plugins\\velriRo\\DotFiles".AsRelativePath();

    public static readonly string ProductTechnicalName = "velriRoRider";
  }
}
