// Stand-in for Rider host features: the record of a plug-in bundled with the Rider installer.
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace JetBrains.ReSharper.Host.Install
{
  public sealed class RiderBundledProductArtifact
  {
    public RiderBundledProductArtifact(string productTechnicalName, SubplatformName subplatformName, RelativePath dotFilesFolder)
    {
      ProductTechnicalName = productTechnicalName;
      SubplatformName = subplatformName;
      DotFilesFolder = dotFilesFolder;
    }

    public string ProductTechnicalName { get; }
    public SubplatformName SubplatformName { get; }
    public RelativePath DotFilesFolder { get; }
  }
}
