// The profiling types' icons of the generated resources, without their images.
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.Configuration.Resources.Configurations.ThemedIcons
{
  /// <summary>
  /// Each nested class holds one static IconId named Configurations. followed by the class name.
  /// The classes carry no images, only these ids.
  /// </summary>
  public sealed class ConfigurationsThemedIcons
  {
    /// <summary>
    /// Created once, when the nested class is first used, so every read of Id returns the same
    /// instance.
    /// </summary>
    public sealed class ProfileSampling { public static readonly IconId Id = new IconId("Configurations.ProfileSampling"); }
    public sealed class ProfileSamplingNet3 { public static readonly IconId Id = new IconId("Configurations.ProfileSamplingNet3"); }
    public sealed class ProfileTracing { public static readonly IconId Id = new IconId("Configurations.ProfileTracing"); }
    public sealed class ProfileLineByLine { public static readonly IconId Id = new IconId("Configurations.ProfileLineByLine"); }
    public sealed class ProfileTimeline { public static readonly IconId Id = new IconId("Configurations.ProfileTimeline"); }
    public sealed class MonoTimeline { public static readonly IconId Id = new IconId("Configurations.MonoTimeline"); }
    public sealed class UnityTimeline { public static readonly IconId Id = new IconId("Configurations.UnityTimeline"); }
  }
}
