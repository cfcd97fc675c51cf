// Stand-in for ReSharper's shell (JetBrains.ReSharper.Resources.Shell): the read lock of its models, which the host's
// models do not need.
using System;

namespace JetBrains.ReSharper.Resources.Shell
{
  public sealed class ReadLockCookie : IDisposable
  {
    public static ReadLockCookie Create() => new ReadLockCookie();
    public void Dispose() { }
  }
}
