// Stand-in for the Rider host's environment zones: the host turns them on (they are platform zones).
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.ReSharper.Host.Env
{
  [ZoneDefinition]
  public interface IRiderFeatureEnvironmentZone : IZone { }
}

namespace JetBrains.ReSharper.Host.Product
{
  [ZoneDefinition]
  public interface IRiderProductEnvironmentZone : IZone { }
}

namespace JetBrains.Rider.Model
{
  /// <summary>The protocol models with the frontend.</summary>
  [ZoneDefinition]
  public interface IRiderModelZone : IZone { }
}

namespace JetBrains.Platform.RdFramework
{
  /// <summary>The Rd protocol with the frontend.</summary>
  [ZoneDefinition]
  public interface IRdFrameworkZone : IZone { }
}
