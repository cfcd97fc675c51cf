// Stand-in for JetBrains.Metadata.Utils.TypeName: a parser of CLR type names as reflection writes them
// (Namespace.Outer+Inner`1[[Argument, Assembly]][], Assembly) that builds its result through the subclass's methods.
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.TypeName
{
  public abstract class AbstractTypeNameParser<T>
  {
    private readonly string myText;
    private int myPosition;

    protected AbstractTypeNameParser(string typeName) { myText = typeName; }

    protected abstract T CreateUnresolvedType(string typeName, TextRange typeNameRange);
    protected abstract T CreateTypeByNameAndAssembly(string typeName, TextRange typeNameRange, string assemblyName, TextRange assemblyNameRange,
      TextRange assemblyFullNameRange, T[] genericArguments);
    protected abstract T CreatePointerType(T elementType);
    protected abstract T CreateArrayType(T elementType, uint rank, uint[] sizes, int[] lBounds);
    protected abstract T CreateArrayType(T elementType);
    protected abstract T CreateReferenceType(T elementType);

    /// <summary>The type, or an unresolved type of the whole text when it is no type name.</summary>
    public T Parse()
    {
      myPosition = 0;
      try
      {
        var type = ParseType(true);
        if (myPosition == myText.Length) return type;
      }
      catch (FormatException)
      {
      }
      return CreateUnresolvedType(myText, new TextRange(0, myText.Length));
    }

    private char Peek(int offset = 0) => myPosition + offset < myText.Length ? myText[myPosition + offset] : '\0';

    private void Expect(char c)
    {
      if (Peek() != c) throw new FormatException($"'{c}' expected at {myPosition} in {myText}");
      myPosition++;
    }

    private T ParseType(bool withAssembly)
    {
      var nameStart = myPosition;
      while (Peek() != '\0' && "[],*&".IndexOf(Peek()) < 0) myPosition += Peek() == '\\' ? 2 : 1;
      var nameRange = new TextRange(nameStart, Math.Min(myPosition, myText.Length));
      if (nameRange.Length == 0) throw new FormatException($"Type name expected at {nameStart} in {myText}");

      var arguments = new List<T>();
      if (Peek() == '[' && "],*".IndexOf(Peek(1)) < 0)
      {
        do
        {
          myPosition++;
          if (Peek() != '[') arguments.Add(ParseType(false));
          else
          {
            myPosition++;
            arguments.Add(ParseType(true));
            Expect(']');
          }
        } while (Peek() == ',');
        Expect(']');
      }

      var suffixStart = myPosition;
      while (Peek() == '*' || Peek() == '&' || Peek() == '[')
        if (Peek() != '[') myPosition++;
        else
        {
          myPosition++;
          while (Peek() == ',' || Peek() == '*') myPosition++;
          Expect(']');
        }
      var suffixes = myText.Substring(suffixStart, myPosition - suffixStart);

      string assemblyName = null;
      TextRange assemblyNameRange = default, assemblyFullNameRange = default;
      if (withAssembly && Peek() == ',')
      {
        myPosition++;
        while (Peek() == ' ') myPosition++;
        var start = myPosition;
        while (Peek() != '\0' && Peek() != ']') myPosition++;
        var comma = myText.IndexOf(',', start, myPosition - start);
        assemblyFullNameRange = new TextRange(start, myPosition);
        assemblyNameRange = new TextRange(start, comma < 0 ? myPosition : comma);
        assemblyName = myText.Substring(start, assemblyNameRange.Length).Trim();
      }

      var type = CreateTypeByNameAndAssembly(myText.Substring(nameStart, nameRange.Length), nameRange, assemblyName, assemblyNameRange,
        assemblyFullNameRange, arguments.ToArray());
      for (var i = 0; i < suffixes.Length; i++)
        switch (suffixes[i])
        {
          case '*': type = CreatePointerType(type); break;
          case '&': type = CreateReferenceType(type); break;
          default:
            var end = suffixes.IndexOf(']', i);
            var bounds = suffixes.Substring(i + 1, end - i - 1);
            type = bounds.Length == 0 ? CreateArrayType(type) : CreateArrayType(type, (uint) bounds.Split(',').Length, new uint[0], new int[0]);
            i = end;
            break;
        }
      return type;
    }
  }
}
