/*
 * Turns an XML library description into a JavaScript stub file made of placeholder declarations.
 * JsLibGenerator.Generate reads the Library root and walks each class element. It passes the
 * static and instance properties and methods to FormatProperty and FormatMethod, which map
 * declared types to placeholder values through FormatValueOfType. All output sits inside one
 * immediately invoked function. JsLibGenTaskStub runs one generator, in parallel, for each
 * parameter entry marked Input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JetBrains.ReSharper.Build.Tools {
  using Messager = IDictionary<string, Action<string>>;

  /// <summary>
  /// Holds no state between runs except the paths and logger given to the constructor, so each
  /// instance writes exactly one output file.
  /// </summary>
  public class JsLibGenerator : ILibGenerator {
    /// <summary>
    /// Token that can appear in type attributes to mean the class being emitted. It becomes the
    /// class name in parameter docs and "this" as a value.
    /// </summary>
    private const string ContainingTypeReference = "$__Type__$";

    private readonly string _inputFile;
    private readonly string _outputFile;
    private readonly Action<string> _logerror;
    /// <summary>
    /// The local name is the wrapper function's parameter that class objects hang off. The other
    /// name is the argument the wrapper is invoked with.
    /// </summary>
    private readonly string _windowNameLocal;
    private readonly string _windowName;

    public JsLibGenerator (string inputFile, string outputFile, Action<string> logerror) {
      _inputFile = inputFile;
      _outputFile = outputFile;
      _logerror = logerror;
      _windowNameLocal = "w";
      _windowName = "_$_$RsRpGlbl$_$_";
    }

    public bool Generate () {
      // The output directory is created before the root check, so a missing Library element can
      // still leave an empty directory behind.
      var document = XDocument.Parse (File.ReadAllText (_inputFile));
      var directoryName = Path.GetDirectoryName (_outputFile);
      if (!string.IsNullOrEmpty (directoryName) && !Directory.Exists (directoryName))
        Directory.CreateDirectory (directoryName);
      var library = document.Element ("Library");
      // Only an input whose root element is named Library is accepted. Any other root logs an
      // error and returns false without touching the output file.
      if (library == null) {
        _logerror ("Library element not found.");
        return false;
      }

      // FileMode.Create truncates any existing output file.
      using (StreamWriter streamWriter = new StreamWriter (new FileStream (_outputFile, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.UTF8)) {
        FormattingWriter formattingWriter = new FormattingWriter (streamWriter);
        formattingWriter.WriteLine ("// ReSharper disable InconsistentNaming");
        formattingWriter.WriteLine ("// ReSharper disable StatementTermination");
        formattingWriter.WriteLine ("// ReSharper disable UnusedParameter");
        formattingWriter.WriteLine ("(function({0}) {{", _windowNameLocal);
        foreach (XElement classElement in library.Elements ("class")) {
          formattingWriter.WriteLine ("");
          var createStaticVariableAttr = classElement.Attribute ("createStaticVar");
          // createStaticVar defaults to true when absent, while isGlobal defaults to false. Only
          // non-global classes get a "w.Name = {};" object.
          var createStaticVariable = createStaticVariableAttr == null || createStaticVariableAttr.Value == "true";
          var isGlobalAttr = classElement.Attribute ("isGlobal");
          var isGlobalClass = isGlobalAttr != null && isGlobalAttr.Value == "true";
          var nameAttr = classElement.Attribute ("name");
          var className = nameAttr.Value;
          if (!isGlobalClass && createStaticVariable)
            formattingWriter.WriteLine ("{0}.{1} = {{}};", _windowNameLocal, className);
          var extendsAttr = classElement.Attribute ("extends");
          if (extendsAttr != null) {
            var type = extendsAttr.Value;
            formattingWriter.WriteLine ("{0}.prototype = {1};", className, FormatValueOfType (type));
          }

          var extendsStaticAttr = classElement.Attribute ("extendsStatic");
          if (extendsStaticAttr != null) {
            var extendsStatic = extendsStaticAttr.Value;
            formattingWriter.WriteLine ("{0}.prototype = {1};", className, extendsStatic);
          }

          // Emission order per class is static properties, static methods, instance properties,
          // then instance methods. So members that share a name end with the last one written.
          var staticList = classElement.Element ("static");
          if (staticList != null) {
            foreach (XElement XProperty in staticList.Elements ("property").ToList ()) {
              FormatProperty (XProperty, formattingWriter, className, true, isGlobalClass);
            }

            foreach (XElement XMethod in staticList.Elements ("method").ToList ()) {
              FormatMethod (XMethod, formattingWriter, className, true, isGlobalClass);
            }
          }

          foreach (XElement XProperty in classElement.Elements ("property").ToList ()) {
            FormatProperty (XProperty, formattingWriter, className, false, isGlobalClass);
          }

          foreach (XElement XMethod in classElement.Elements ("method").ToList ()) {
            FormatMethod (XMethod, formattingWriter, className, false, isGlobalClass);
          }
        }

        formattingWriter.WriteLine ("}})({0});", _windowName);
      }

      return true;
    }

    private static void FormatMethod (XElement method, FormattingWriter formattingWriter, string className, bool isStatic, bool isGlobal) {
      formattingWriter.WriteLine ("");
      // The return type comes from returnType, falling back to type. A method with neither still
      // gets a body returning null, because the empty string is not "void".
      var returnTypeAttr = method.Attribute ("returnType") ?? method.Attribute ("type");
      var returnType = returnTypeAttr?.Value ?? "";
      var returnValue = "null";
      if (!string.IsNullOrEmpty (returnType))
        returnValue = FormatValueOfType (returnType);
      var param = new List<string> ();
      var paramComments = new List<string> ();
      foreach (var xParam in method.Elements ("param")) {
        var paramName = xParam.Attribute ("name").Value;
        param.Add (paramName);
        var typeAttr = xParam.Attribute ("type");
        // Parameters without a type attribute still appear in the signature but get no doc
        // comment.
        if (typeAttr != null) paramComments.Add ($"/// <param name=\"{paramName}\" type=\"{FormatType (typeAttr.Value, className)}\"/>");
      }

      foreach (var comment in paramComments) {
        formattingWriter.WriteLine (comment);
      }

      var methodName = method.Attribute ("name").Value;

      var paramList = string.Join (", ", param.ToArray ());
      // Static and global members skip "prototype.", and global ones skip the class prefix too.
      // For class Foo, static "bar" gives "Foo.bar", instance gives "Foo.prototype.bar", and
      // global gives "bar".
      var isPrototype = isStatic | isGlobal ? "" : "prototype.";
      var classPrefix = isGlobal ? "" : className + ".";
      // A constructor replaces the class name itself with an empty function and ignores any return
      // type. Its parameter doc comments are still written above it.
      if (methodName == "__constructor__") {
        formattingWriter.WriteLine ("{0} = function({1}) {{ }}", className, paramList);
        return;
      }

      // A non-void method returns a placeholder, so for return type int with parameter a it emits
      // "Foo.prototype.m = function(a) {", "return new Number();", "}".
      if (returnType != "void") {
        formattingWriter.WriteLine ("{0}{3}{1} = function({2}) {{", classPrefix, methodName, paramList, isPrototype);
        formattingWriter.WriteLine ("return {0};", returnValue);
        formattingWriter.WriteLine ("}}");
      }
      else
        formattingWriter.WriteLine ("{0}{3}{1} = function({2}) {{ }}", classPrefix, methodName, paramList, isPrototype);
    }

    private static void FormatProperty (XElement property, FormattingWriter formattingWriter, string className, bool isStatic, bool isGlobal) {
      var defValue = property.Attribute ("defaultValue")?.Value ?? "";
      var type = property.Attribute ("type")?.Value ?? "";
      var value = "null";
      // A type wins over defaultValue. The default value is copied verbatim as JavaScript text,
      // and a property with neither becomes null.
      if (!string.IsNullOrEmpty (type))
        value = FormatValueOfType (type);
      else if (!string.IsNullOrEmpty (defValue))
        value = defValue;
      var propertyName = property.Attribute ("name").Value;

      var classPrefix = isGlobal ? "" : className + ".";
      var prototypePrefix = isStatic | isGlobal ? "" : "prototype.";

      formattingWriter.WriteLine ("{0}{3}{1} = {2};", classPrefix, propertyName, value, prototypePrefix);
    }

    private static string FormatType (string type, string className) {
      if (type == ContainingTypeReference)
        return className;
      return type;
    }

    /// <summary>
    /// Maps a type name to a JavaScript expression standing in for a value of it. For example,
    /// "Array[Foo]" gives "[new Foo()]", "Foo?" gives "new Foo()", and "double" gives the bare
    /// "Number".
    /// </summary>
    private static string FormatValueOfType (string typeValue) {
      //array type checked first to prevent Array from breaking the following rules
      var arrayTypeMatch = _arrayTypeRegex.Match (typeValue);
      if (arrayTypeMatch.Success && arrayTypeMatch.Groups["array"].Value == "Array")
        return $"[new {arrayTypeMatch.Groups["type"].Value}()]";

      if (typeValue == "*" || typeValue == "any")
        return "{}";
      if (typeValue == ContainingTypeReference)
        return "this";
      if (typeValue == "long")
        return "new Number()";
      if (typeValue.StartsWith ("function"))
        return "new Function()";
      if (typeValue == "undefined")
        return "{}";
      if (typeValue == "int")
        return "new Number()";
      if (typeValue == "void")
        return "void";
      if (typeValue == "double")
        return "Number";
      if (typeValue == "byte")
        return "Number";
      if (typeValue == "window")
        return "window";
      if (typeValue == "boolean")
        return "new Boolean()";
      if (typeValue.StartsWith ("{"))
        return typeValue;
      // Union members are mapped one by one and the "{}" results are dropped. "int|undefined"
      // therefore yields "new Number()", and an all-"{}" union yields an empty string.
      if (typeValue.Contains ("|")) {
        var arr = typeValue.Split (new [] {'|'}).Select (FormatValueOfType).Where (x => x != "{}");
        return string.Join ("|", arr.ToArray ());
      }

      if (typeValue.EndsWith ("?"))
        typeValue = typeValue.Substring (0, typeValue.Length - 1);

      // Any remaining name must start with an uppercase character to become a constructor call.
      // For example, "string" throws here.
      if (typeValue[0].ToString ().ToUpper () != typeValue[0].ToString ())
        throw new Exception ($"Ogh!{typeValue}");

      return $"new {typeValue}()";
    }

    /// <summary>
    /// Both groups are greedy, so the type group takes the text between the last "[" and the final
    /// "]".
    /// </summary>
    private static readonly Regex _arrayTypeRegex = new Regex (@"(?<array>.*)\[(?<type>.*)\]");
  }

  public class JsLibGenTaskStub {
    public JsLibGenTaskStub (Dictionary<string, string>[] paramin, List<Dictionary<string, string>> paramout, Messager messenger) {
      // Each entry must contain ParameterName, FullPath and OutputFile keys, and messenger must
      // contain "E", or the dictionary indexers throw. Exceptions thrown inside ForAll reach the
      // caller wrapped in an AggregateException.
      Partitioner.Create (paramin, true)
                    .AsParallel ()
                    .WithDegreeOfParallelism (Environment.ProcessorCount * 2)
                    .Where (meta => meta["ParameterName"] == "Input")
                    .ForAll (
                             (meta) => {
                               var input = meta["FullPath"];
                               if (string.IsNullOrEmpty (input))
                                 throw new InvalidOperationException ("The InputFile is required.");
                               if (!File.Exists (input))
                                 throw new InvalidOperationException (string.Format ("The input file “{0}” could not be found.", input));

                               var output = meta["OutputFile"];
                               if (string.IsNullOrEmpty (output))
                                 throw new InvalidOperationException ("The OutputFile is required.");
                               var generator = new JsLibGenerator (input, output, messenger["E"]);
                               // Generators run concurrently, so entries that share an output path
                               // would write the same file from several threads.
                               generator.Generate ();
                             }
                            );
    }
  }
}
