/*
 * Two immutable values: a position made of a line and a character, and a span from a start
 * position to an end position; a span prints as, for example, "3:7-3:12".
 */
namespace Debugger.Common.Ranges;

public readonly struct Position
{
  public Position(int line, int character)
  {
    Line = line;
    Character = character;
  }

  public int Line { get; }
  public int Character { get; }

  public override string ToString() => $"{Line}:{Character}";
}

public readonly struct PositionSpan
{
  public PositionSpan(Position start, Position end)
  {
    Start = start;
    End = end;
  }

  public Position Start { get; }
  public Position End { get; }

  public override string ToString() => $"{Start}-{End}";
}
