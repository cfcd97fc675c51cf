using System;

namespace JetBrains.ReSharper.TestRunner.Abstractions.Isolation
{
  /// <summary>Resolves assemblies from the directories given, until the result is disposed.</summary>
  public interface IAssemblyResolver
  {
    IDisposable ResolveRelativeTo(params string[] directories);
  }

  /// <summary>Where an adapter's discoverer and executor live (an application domain of their own).</summary>
  public interface ITestAdapterLoadContext : IDisposable
  {
    IAssemblyResolver AssemblyResolver { get; }
    string Name { get; }
    bool IsCollectible { get; }
    ITestDiscoverer InitializeTestDiscoverer();
    ITestExecutor InitializeTestExecutor();
    void Unload();
    object Create<T1>(Type type, T1 p1);
    object Create<T1, T2>(Type type, T1 p1, T2 p2);
    object Create<T1, T2, T3>(Type type, T1 p1, T2 p2, T3 p3);
    object Create(Type type, params object[] args);
  }

  /// <summary>An adapter's entry: the test runner creates it and asks it for the load context of a request.</summary>
  public interface ITestAdapterLoadContextFactory
  {
    ITestAdapterLoadContext Initialize(Objects.TestRequest request);
  }
}
