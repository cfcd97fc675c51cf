/*
 * Wraps a build configuration name as a typed id whose equality, hash and text are those of the
 * string.
 */
namespace DPA.Plugin.Model.Id {
  public struct BuildConfigurationId : IId {
    private readonly string myValue;

    public BuildConfigurationId(string value) {
      myValue = value;
    }

    public bool Equals(BuildConfigurationId other) {
      // String == is ordinal and case-sensitive, so "Debug" and "debug" are different ids.
      return myValue == other.myValue;
    }

    public override bool Equals(object obj) {
      return obj is BuildConfigurationId id && Equals(id);
    }

    public override int GetHashCode() {
      return myValue.GetHashCode();
    }

    public static bool operator ==(BuildConfigurationId left, BuildConfigurationId right) {
      return left.Equals(right);
    }

    public static bool operator !=(BuildConfigurationId left, BuildConfigurationId right) {
      return !left.Equals(right);
    }

    public override string ToString() => myValue;

    /// <summary>
    /// True only for ids equal to Empty, that is, built from string.Empty.
    /// </summary>
    public bool IsEmpty => myValue == Empty.myValue;
    public static readonly BuildConfigurationId Empty = new BuildConfigurationId(string.Empty);
  }
}
