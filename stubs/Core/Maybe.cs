// Stand-in for JetBrains.Core.Maybe: a value that may be missing.
namespace JetBrains.Core
{
  public readonly struct Maybe<T>
  {
    private readonly T myValue;

    public Maybe(T value)
    {
      myValue = value;
      HasValue = true;
    }

    public static readonly Maybe<T> None = default;

    public bool HasValue { get; }
    public T ValueOrDefault => HasValue ? myValue : default;
    public T Value => HasValue ? myValue : throw new System.InvalidOperationException("Maybe.None has no value");
  }
}
