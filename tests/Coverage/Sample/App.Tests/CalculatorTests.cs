using Xunit;

namespace Sample
{
  /// <summary>
  /// Each fact builds a new Calculator, so no state is carried between tests.
  /// </summary>
  public class CalculatorTests
  {
    [Fact]
    public void Adds() => Assert.Equal(5, new Calculator().Add(2, 3));

    /// <summary>
    /// 6 / 3 divides evenly, so truncation plays no part here.
    /// </summary>
    [Fact]
    public void Divides() => Assert.Equal(2, new Calculator().Divide(6, 3));
  }
}
