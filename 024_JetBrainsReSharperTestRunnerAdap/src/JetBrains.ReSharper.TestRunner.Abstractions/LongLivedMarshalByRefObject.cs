using System;

namespace JetBrains.ReSharper.TestRunner.Abstractions
{
  /// <summary>An object used from other application domains for as long as its domain lives: it has no lease.</summary>
  public abstract class LongLivedMarshalByRefObject : MarshalByRefObject
  {
    public override object InitializeLifetimeService()
    {
      return null;
    }
  }
}
