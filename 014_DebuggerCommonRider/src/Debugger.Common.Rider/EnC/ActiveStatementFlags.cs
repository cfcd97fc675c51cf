/*
 * Bit flags describing an active statement's frame and method state; members combine with bitwise
 * OR.
 */
using System;

namespace Debugger.Common.EnC;

[Flags]
public enum ActiveStatementFlags
{
  None = 0,
  IsLeafFrame = 0b00001,
  PartiallyExecuted = 0b00000010,
  NonUserCode = 0b000000000100,
  MethodUpToDate = 0b00000000001000,
  IsNonLeafFrame = 0b00000000010000,
  IsLeafFrameButExecuted = 0b00000100000
}
