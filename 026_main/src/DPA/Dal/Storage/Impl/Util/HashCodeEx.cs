/*
 * Computes order-sensitive array hashes by multiplying a running value by 37 and XOR-ing in each
 * element.
 */
using JetBrains.Annotations;

namespace DPA.Plugin.Dal.Storage.Impl.Util
{
  public static class HashCodeEx
  {
    public static int GetHashCode([CanBeNull] byte[] data)
    {
      if (data == null) { return 0; }

      // Seeding with length plus one makes an empty array hash to 1, unlike null's 0. For example,
      // [2] gives 2 * 37 = 74, and 74 ^ 2 = 72.
      var result = data.Length + 1;
      foreach (var b in data)
      {
        result *= 37;
        result ^= b;
      }

      return result;
    }

    public static int GetHashCode<T>([CanBeNull] T[] data)
    {
      if (data == null) { return 0; }

      var result = data.Length + 1;
      foreach (var b in data)
      {
        result *= 37;
        result ^= b.GetHashCode();
      }

      return result;
    }
  }
}
