/*
 * Outcome kinds for emitting an update: success, errors, or failure.
 */
namespace Debugger.Common.EnC;

public enum EncEmitKind
{
  Succeeded,
  HasErrors,
  Failed
}
