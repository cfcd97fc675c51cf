// The profiling types' icons of the generated resources, without their images.
using JetBrains.Application.Icons.CompiledIconsCs;
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.Configuration.Resources.Configurations.ThemedIcons
{
  public sealed class ConfigurationsThemedIcons
  {
    public sealed class ProfileSampling { public static IconId Id = new CompiledIconCsId(typeof(ProfileSampling)); }
    public sealed class ProfileSamplingNet3 { public static IconId Id = new CompiledIconCsId(typeof(ProfileSamplingNet3)); }
    public sealed class ProfileTracing { public static IconId Id = new CompiledIconCsId(typeof(ProfileTracing)); }
    public sealed class ProfileLineByLine { public static IconId Id = new CompiledIconCsId(typeof(ProfileLineByLine)); }
    public sealed class ProfileTimeline { public static IconId Id = new CompiledIconCsId(typeof(ProfileTimeline)); }
    public sealed class MonoTimeline { public static IconId Id = new CompiledIconCsId(typeof(MonoTimeline)); }
    public sealed class UnityTimeline { public static IconId Id = new CompiledIconCsId(typeof(UnityTimeline)); }
  }
}
