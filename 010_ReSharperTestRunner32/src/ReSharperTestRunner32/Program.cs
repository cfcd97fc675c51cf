/*
 * Starts the process by passing its command-line arguments unchanged to EntryPoint.Run.
 */
namespace JetBrains.ReSharper.TestRunner
{
    internal class Program
    {
        static void Main(string[] args)
        {
            EntryPoint.Run(args);
        }
    }
}
