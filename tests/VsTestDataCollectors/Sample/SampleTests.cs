using Xunit;

namespace Sample
{
  public class SampleTests
  {
    /// <summary>
    /// The collector test expects these two tests under the names Sample.SampleTests.Adds and
    /// Sample.SampleTests.Trims.
    /// </summary>
    [Fact]
    public void Adds() => Assert.Equal(4, 2 + 2);

    [Fact]
    public void Trims() => Assert.Equal("a", " a ".Trim());
  }
}
