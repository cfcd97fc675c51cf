using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.ReSharper.Build.Tools;
using Xunit;

namespace Tests.LibGenerator
{
  public class JsLibGenTests
  {
    /// <summary>
    /// Builds one task item with the metadata the stub reads: the parameter name, the input's full
    /// path and its output file.
    /// </summary>
    private static Dictionary<string, string> Input(string input, string output) =>
      new Dictionary<string, string> { ["ParameterName"] = "Input", ["FullPath"] = input, ["OutputFile"] = output };

    [Fact]
    public void TaskWritesTheJavaScriptStubOfEachInput()
    {
      var folder = Directory.CreateTempSubdirectory().FullName;
      var input = Path.Combine(folder, "lib.xml");
      File.WriteAllText(input, @"<Library>
  <class name=""Point"" extends=""Shape"">
    <static><property name=""Origin"" type=""$__Type__$"" /></static>
    <property name=""x"" type=""int"" />
    <property name=""label"" defaultValue=""'p'"" />
    <method name=""__constructor__""><param name=""x"" type=""int"" /></method>
    <method name=""neighbours"" returnType=""Array[Point]""><param name=""radius"" type=""double"" /></method>
    <method name=""clear"" returnType=""void"" />
  </class>
</Library>");
      var output = Path.Combine(folder, "out", "lib.js");
      var errors = new ConcurrentBag<string>();

      // Constructing the stub runs the task, and errors come back through the "E" messenger.
      new JsLibGenTaskStub(new[] { Input(input, output) }, new List<Dictionary<string, string>>(),
        new Dictionary<string, Action<string>> { ["E"] = errors.Add });

      Assert.Empty(errors);
      // Lines are trimmed at the end and joined with \n, so line endings and trailing blanks don't
      // affect the comparison.
      Assert.Equal(@"// ReSharper disable InconsistentNaming
// ReSharper disable StatementTermination
// ReSharper disable UnusedParameter
(function(w) {

  w.Point = {};
  Point.prototype = new Shape();
  Point.Origin = this;
  Point.prototype.x = new Number();
  Point.prototype.label = 'p';

  /// <param name=""x"" type=""int""/>
  Point = function(x) { }

  /// <param name=""radius"" type=""double""/>
  Point.prototype.neighbours = function(radius) {
    return [new Point()];
  }

  Point.prototype.clear = function() { }
})(_$_$RsRpGlbl$_$_);", string.Join("\n", File.ReadAllLines(output).Select(line => line.TrimEnd())));
    }

    [Fact]
    public void TaskReportsAnInputWithoutLibraryThroughTheErrorMessenger()
    {
      var folder = Directory.CreateTempSubdirectory().FullName;
      var input = Path.Combine(folder, "bad.xml");
      // The root element is not Library.
      File.WriteAllText(input, "<Api><class name=\"A\" /></Api>");
      var errors = new ConcurrentBag<string>();

      new JsLibGenTaskStub(new[] { Input(input, Path.Combine(folder, "bad.js")) }, new List<Dictionary<string, string>>(),
        new Dictionary<string, Action<string>> { ["E"] = errors.Add });

      Assert.Equal(new[] { "Library element not found." }, errors);
      // When there is an error, no output file is written.
      Assert.False(File.Exists(Path.Combine(folder, "bad.js")));
    }
  }
}
