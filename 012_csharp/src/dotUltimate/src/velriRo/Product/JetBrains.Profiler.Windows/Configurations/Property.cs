/*
 * Enabled aliases IsEnabled, so both names equal zero and compare equal.
 */
namespace JetBrains.Profiler.Configurations {
  public enum Property {
    IsEnabled = 0,
    Enabled = IsEnabled
  }
}
