/*
 * A name and value pair whose equality ignores case; its hash is computed once, when the pair is
 * built.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class Option : IEquatable<Option>
  {
    public Option(string name, string value)
    {
      Name = name;
      Value = value;

      // A null or whitespace part hashes as 1, so ToLower is never called on null. Lowercasing
      // makes values that differ only in case hash the same.
      var nameHash = StringUtil.IsNullOrWhitespace(Name)? 1 : Name.ToLower().GetHashCode();
      var valueHash = StringUtil.IsNullOrWhitespace(Value) ? 1 : Value.ToLower().GetHashCode();
      myHashCode = 397*nameHash ^ valueHash;
    }

    public string Name { get; }
    public string Value { get; }

    public bool Equals(Option other)
    {
      // A null argument is never equal, and the same reference is equal without comparing any
      // text.
      return other != null &&
             (ReferenceEquals(this, other) ||
              (string.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase)
               && string.Equals(Value, other.Value, StringComparison.CurrentCultureIgnoreCase)));
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as Option);
    }

    private readonly int myHashCode;
    public override int GetHashCode()
    {
      return myHashCode;
    }
  }
}
