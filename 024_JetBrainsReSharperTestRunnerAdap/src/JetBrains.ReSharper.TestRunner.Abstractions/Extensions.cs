/*
 * NotNull throws InvalidOperationException naming the assertion when a reference is null, and
 * otherwise returns it, so calls can chain.
 */
using System;

namespace JetBrains.ReSharper.TestRunner.Abstractions.Extensions
{
  public static class AssertionExtensions
  {
    public static T NotNull<T>(this T value, string assertion) where T : class
    {
      if (value == null)
        throw new InvalidOperationException("Assertion failed: " + assertion);
      return value;
    }

    public static bool IsNullOrEmpty(this string value)
    {
      return string.IsNullOrEmpty(value);
    }
  }
}
