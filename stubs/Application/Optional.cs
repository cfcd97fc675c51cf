// Stand-in for the platform's optional reference (JetBrains.Application.Components.Optional): a value that may be absent.
using System;

namespace JetBrains.Application.Components
{
  public readonly struct Optional<T> where T : class
  {
    public Optional(T value) { CanBeNull = value; }

    public static readonly Optional<T> Null = default(Optional<T>);

    /// <summary>The value, or null.</summary>
    public T CanBeNull { get; }

    /// <summary>The value; it is an error that there is none.</summary>
    public T NotNull => CanBeNull ?? throw new InvalidOperationException("No " + typeof(T).Name);
  }
}
