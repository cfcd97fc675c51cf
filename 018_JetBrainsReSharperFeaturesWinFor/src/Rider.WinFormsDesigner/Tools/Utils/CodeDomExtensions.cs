using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using Microsoft.CSharp;
using Newtonsoft.Json;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  public static class CodeDomExtensions
  {
    /// <summary>
    /// TypeNameHandling.All writes a $type entry for every object, so each member keeps its
    /// concrete CodeDom class.
    /// </summary>
    private static string SerializeList(this IReadOnlyCollection<CodeObject> compileUnit) => JsonConvert.SerializeObject(compileUnit, Formatting.Indented,
      new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, FloatParseHandling = FloatParseHandling.Double });

    internal static Tuple<string, string> ToTransferableInfo(this CodeCompileUnit compileUnit)
    {
      // Only the first type of the first namespace is read, and any other types are ignored.
      var type = compileUnit.Namespaces[0].Types[0];

      CodeMemberMethod initializeComponent = null;

      var fields = new List<CodeMemberField>();
      foreach (CodeTypeMember member in type.Members)
      {
        if (member is CodeMemberMethod method)
        {
          switch (method.Name)
          {
            case "InitializeComponent":
              initializeComponent = method;
              break;
            default:
              // Methods other than InitializeComponent are skipped, and a later method with that
              // name replaces an earlier one.
              continue;
          }
        }
        else if (member is CodeMemberField field)
        {
          if (!field.Name.Equals("components"))
            fields.Add(field);
        }
      }

      // Item1 holds the method's C# text and Item2 holds the JSON field list.
      return new Tuple<string, string>(initializeComponent.GenerateCode(), fields.SerializeList());
    }

    private static string GenerateCode(this CodeMemberMethod method)
    {
      using (var writer = new StringWriter())
      {
        // BracingStyle "C" puts opening braces on their own lines.
        var options = new CodeGeneratorOptions { BracingStyle = "C" };
        var codeProvider = new CSharpCodeProvider();
        codeProvider.GenerateCodeFromMember(method, writer, options);

        return writer.ToString();
      }
    }

    /// <summary>
    /// These settings match SerializeList so that $type entries restore the CodeDom subclasses,
    /// with two custom converters applied on read.
    /// </summary>
    [CanBeNull]
    public static CodeCompileUnit TryGetCompileUnit(this string compileUnit) => JsonConvert.DeserializeObject<CodeCompileUnit>(compileUnit,
      new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, Converters = new List<JsonConverter> { new Int32Converter(), new ReferenceTypeConverter() }, FloatParseHandling = FloatParseHandling.Double });
  }
}
