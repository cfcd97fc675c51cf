using System;

namespace DpaSample
{
  // A program that allocates beyond DPA's thresholds: large arrays (LOH) and closures in a loop. With "quiet" it
  // allocates little; with "wait" it waits for a line on its input before allocating. Compiled with CHANGED, one of its
  // methods has another body.
  public static class Program
  {
    private static long ourTotal;

    public static int Main(string[] args)
    {
      Console.WriteLine("ready " + Environment.ProcessId);
      if (Array.IndexOf(args, "wait") >= 0) Console.ReadLine();
      if (Array.IndexOf(args, "quiet") >= 0)
        AllocateLittle();
      else
      {
        AllocateLargeArrays();
        AllocateClosures();
      }
      Console.WriteLine("done " + ourTotal);
      return 0;
    }

    private static void AllocateLargeArrays()
    {
      for (var i = 0; i < 500; i++)
      {
#if CHANGED
        var buffer = new byte[210000];
#else
        var buffer = new byte[200000];
#endif
        ourTotal += buffer.Length;
      }
    }

    private static void AllocateClosures()
    {
      for (var i = 0; i < 4000000; i++)
      {
        var k = i;
        Func<int> next = () => k + 1;
        ourTotal += next();
      }
    }

    private static void AllocateLittle()
    {
      for (var i = 0; i < 100; i++)
        ourTotal += new byte[100].Length;
    }
  }
}
