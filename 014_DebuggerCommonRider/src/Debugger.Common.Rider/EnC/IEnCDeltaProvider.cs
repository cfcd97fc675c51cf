/*
 * Hands an EnCDelta to a callback, which returns whether applying it succeeded.
 */
using System;

namespace Debugger.Common.EnC;

public interface IEnCDeltaProvider
{
  void GetEncDelta(Func<EnCDelta, EncApplyResult> callback);
}
