namespace Sample
{
  public class Calculator
  {
    public int Add(int a, int b)
    {
      return a + b;
    }

    public int Divide(int a, int b)
    {
      // A zero divisor returns 0 instead of throwing DivideByZeroException.
      if (b == 0)
        return 0;
      // Integer division truncates toward zero, so 7 / 2 gives 3.
      return a / b;
    }
  }

  public class Greeter
  {
    public string Greet(string name)
    {
      return "Hello, " + name;
    }
  }
}
