// Stand-in for the platform's zones: a zone is an interface; a [ZoneMarker] class requires zones for its namespace and
// those below it; a [ZoneActivator] turns zones on. ComponentContainer (Components.cs) honours them.
using System;

namespace JetBrains.Application.BuildScript.Application.Zones
{
  public interface IZone { }

  [AttributeUsage(AttributeTargets.Interface)]
  public sealed class ZoneDefinitionAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute
  {
    public ZoneMarkerAttribute(params Type[] requiredZones) { RequiredZones = requiredZones; }

    public Type[] RequiredZones { get; }
  }

  public interface IRequire<TZone> where TZone : IZone { }

  /// <summary>On when the IDE runs on Windows.</summary>
  [ZoneDefinition] public interface IWindowsNtHostZone : IZone { }

  /// <summary>On in the product's internal mode (/internal on the command line).</summary>
  [ZoneDefinition] public interface IInternalVisibilityZone : IZone { }
}

namespace JetBrains.Application.Environment
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneActivatorAttribute : Attribute { }

  public interface IActivateDynamic
  {
    bool ActivatorEnabled();
  }

  public interface IActivate<TZone> : IActivateDynamic where TZone : JetBrains.Application.BuildScript.Application.Zones.IZone { }
}
