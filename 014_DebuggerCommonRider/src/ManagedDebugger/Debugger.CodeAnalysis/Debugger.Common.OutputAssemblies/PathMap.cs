/*
 * A source path mapping made of one key and one value, parsed from text of the form key=value. A
 * mapping is empty when either part is null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace Debugger.Common.OutputAssemblies {
  public readonly struct PathMap {
    public static PathMap Empty => new PathMap();
    public string Key { get; }
    public string Value { get; }

    public bool IsEmpty => Key == null || Value == null;

    public PathMap([NotNull] string key, [NotNull] string value) {
      Key = key;
      Value = value;
    }

    public override string ToString() {
      return IsEmpty ? "Empty" : ("{ Key = " + Key + ", Value = " + Value + " }");
    }

    public static PathMap TryParse([NotNull] string pathMap) {
      if (StringUtil.IsNullOrWhitespace(pathMap)) return Empty;

      // The split is at the first '=', so "/src=/app=x" gives key "/src" and value "/app=x". "a="
      // gives value "", which still counts as non-empty.
      var indexOfEqualToken = pathMap.IndexOf('=');
      if (indexOfEqualToken == -1) return Empty;

      var key = pathMap.Substring(0, indexOfEqualToken);
      var value = pathMap.Substring(key.Length + 1);
      return new PathMap(key, value);
    }

    public KeyValuePair<string, string> ToKeyValuePair() => new KeyValuePair<string, string>(Key, Value);

    /// <summary>
    /// Instance method that ignores the current value and builds a new map from the pair.
    /// </summary>
    public PathMap From(KeyValuePair<string, string> pair) => new PathMap(pair.Key, pair.Value);
  }
}
