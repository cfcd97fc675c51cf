using JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser.Symbols;

namespace DPA.Plugin.Implementation.Util
{
  /// <summary>
  /// Need to patch .etw signature in order to be able to display methods which don't start with '#adrr'
  /// </summary>
  public static class EtwSignaturePatch
  {
    public static void Apply(EtwSignature etwSignature)
    {
      ApplyRecursice(etwSignature);
    }

    /// <summary>
    /// Identifiers are checked and possibly replaced but are not descended into. Every other node
    /// is walked recursively.
    /// </summary>
    public static void ApplyRecursice(Symbol symbol)
    {
      // A null symbol or a symbol without children ends the walk.
      if (symbol?.Children == null)
        return;

      for (int i = 0;  i < symbol.Children.Count; i++)
      {
        var isIdentifier = symbol.Children[i] is Identifier;
        if (isIdentifier)
        {
          bool startsWithDigit = symbol.Children[i].Children?.Count > 0 && symbol.Children[i].Children[0] is Digit;
          // The identifier's text is parsed as an unsigned hex number using the current culture's
          // number format.
          bool isConvertibleToInteger = ulong.TryParse(symbol.Children[i].ToString(), System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out var _);

          // Represents the scenario when some runtime assembly method(suspicion top of the stacktrace) hasn't symbolics
          var isAssemblyWithoutSymbolic = startsWithDigit && isConvertibleToInteger;

          if (isAssemblyWithoutSymbolic)
          {
            // Replaced in place with an identifier spelling "#addr". The child count does not
            // change, so the loop bound still holds.
            symbol.Children[i] = Identifier.Produce(new Symbol[] { new Alpha('#'), new Alpha('a'), new Alpha('d'), new Alpha('d'), new Alpha('r') });
          }
        }
        else
          ApplyRecursice(symbol.Children[i]);
      }
    }
  }
}
