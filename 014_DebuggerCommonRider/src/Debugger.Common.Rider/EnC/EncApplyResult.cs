/*
 * Result a delta callback reports after trying to apply an update.
 */
namespace Debugger.Common.EnC;

public enum EncApplyResult
{
  Succeeded,
  Failed,
}
