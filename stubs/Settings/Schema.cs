// Stand-in for the schema of the platform's settings (JetBrains.Application.Settings): settings keys are classes marked
// [SettingsKey] (or [SettingsIndexedKey], a key with an instance per index), their entries the fields and properties
// marked [SettingsEntry] (a value with its default) or [SettingsIndexedEntry] (values by index); an expression
// `(SomeKey k) => k.Member` names an entry. Values are kept under text paths `Parent/Key[/@index]/Entry[/@index]`.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace JetBrains.Application.Settings
{
  [AttributeUsage(AttributeTargets.Class)]
  public class SettingsKeyAttribute : Attribute
  {
    /// <summary>
    /// The description is dropped in this stub, while the platform's attribute keeps it as the
    /// key's description.
    /// </summary>
    public SettingsKeyAttribute(Type parent, string description) { Parent = parent; }

    public Type Parent { get; }
    public string KeyNameOverride { get; set; }
  }

  /// <summary>A key whose entries are kept once for each index of the given type.</summary>
  public class SettingsIndexedKeyAttribute : SettingsKeyAttribute
  {
    public SettingsIndexedKeyAttribute(Type parent, string description, Type indexType) : base(parent, description) { IndexType = indexType; }

    public Type IndexType { get; }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class SettingsEntryAttribute : Attribute
  {
    public SettingsEntryAttribute(object defaultValue, string description) { DefaultValue = defaultValue; }

    public object DefaultValue { get; }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class SettingsIndexedEntryAttribute : Attribute
  {
    public SettingsIndexedEntryAttribute(string description) { }
  }

  /// <summary>The values of an indexed entry, as a key class read from a store holds them: reads go to the store.</summary>
  public interface IIndexedEntry<TEntryIndex, TEntryValue>
  {
    TEntryValue Get(TEntryIndex index, TEntryValue defaultValue);
    bool TryGet(TEntryIndex index, out TEntryValue value);
    bool ContainsIndex(TEntryIndex index);
    IDictionary<TEntryIndex, TEntryValue> EnumIndexedValues();
  }

  public class SettingsKey
  {
    internal SettingsKey(Type keyClass, SettingsKeyAttribute attribute)
    {
      KeyClass = keyClass;
      Name = attribute.KeyNameOverride ?? keyClass.Name;
      IndexType = (attribute as SettingsIndexedKeyAttribute)?.IndexType;
      var parent = attribute.Parent == null || attribute.Parent == typeof(Missing) ? null : SettingsSchema.KeyOf(attribute.Parent);
      Path = parent == null ? Name : parent.Path + "/" + Name;
      const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
      Entries = keyClass.GetFields(members).Cast<MemberInfo>().Concat(keyClass.GetProperties(members))
        .Select(member => member.GetCustomAttribute<SettingsEntryAttribute>() is { } scalar
          ? new SettingsScalarEntry(this, member, scalar.DefaultValue)
          : member.IsDefined(typeof(SettingsIndexedEntryAttribute)) ? (SettingsEntry) new SettingsIndexedEntry(this, member) : null)
        .Where(entry => entry != null).ToList();
    }

    public Type KeyClass { get; }
    public string Name { get; }
    /// <summary>The type of the index of an indexed key, else null.</summary>
    public Type IndexType { get; }
    public IReadOnlyList<SettingsEntry> Entries { get; }
    internal string Path { get; }

    /// <summary>The path under which an instance of the key keeps its entries, ending with `/`.</summary>
    internal string InstancePath(object keyIndex) => Path + (keyIndex == null ? "" : "/@" + SettingsSchema.Escape(keyIndex)) + "/";

    /// <summary>An object of the key class whose entries hold the given values.</summary>
    internal object CreateInstance(Func<SettingsEntry, object> value)
    {
      var instance = Activator.CreateInstance(KeyClass, true);
      foreach (var entry in Entries)
        if (entry.Member is FieldInfo field) field.SetValue(instance, value(entry));
        else ((PropertyInfo) entry.Member).SetValue(instance, value(entry));
      return instance;
    }
  }

  public abstract class SettingsEntry
  {
    protected SettingsEntry(SettingsKey key, MemberInfo member, Type valueType)
    {
      Key = key;
      Member = member;
      ValueType = valueType;
    }

    public SettingsKey Key { get; }
    public string LocalName => Member.Name;
    public Type ValueType { get; }
    internal MemberInfo Member { get; }

    internal string Path(object keyIndex, object entryIndex) =>
      Key.InstancePath(keyIndex) + LocalName + (entryIndex == null ? "" : "/@" + SettingsSchema.Escape(entryIndex));

    internal object ValueOf(object keyInstance) => Member is FieldInfo field ? field.GetValue(keyInstance) : ((PropertyInfo) Member).GetValue(keyInstance);

    protected static Type TypeOf(MemberInfo member) => member is FieldInfo field ? field.FieldType : ((PropertyInfo) member).PropertyType;
  }

  public sealed class SettingsScalarEntry : SettingsEntry
  {
    internal SettingsScalarEntry(SettingsKey key, MemberInfo member, object defaultValue) : base(key, member, TypeOf(member))
    {
      DefaultValue = SettingsSchema.Convert(defaultValue, ValueType);
    }

    public object DefaultValue { get; }
  }

  public sealed class SettingsIndexedEntry : SettingsEntry
  {
    internal SettingsIndexedEntry(SettingsKey key, MemberInfo member) : base(key, member, TypeOf(member).GetGenericArguments()[1])
    {
      IndexType = TypeOf(member).GetGenericArguments()[0];
    }

    public Type IndexType { get; }
  }

  public interface ISettingsSchema
  {
    SettingsKey GetKey<TKeyClass>();
    SettingsEntry GetEntry<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression);
    SettingsScalarEntry GetScalarEntry<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression);
    SettingsIndexedEntry GetIndexedEntry<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression);
  }

  /// <summary>The keys, read from their classes once and shared by every store, so that an entry is one object.</summary>
  [ShellComponent]
  public sealed class SettingsSchema : ISettingsSchema
  {
    private static readonly ConcurrentDictionary<Type, SettingsKey> ourKeys = new ConcurrentDictionary<Type, SettingsKey>();

    public SettingsKey GetKey<TKeyClass>() => KeyOf(typeof(TKeyClass));
    public SettingsEntry GetEntry<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) => EntryOf(lambdaExpression);
    public SettingsScalarEntry GetScalarEntry<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) =>
      (SettingsScalarEntry) EntryOf(lambdaExpression);
    public SettingsIndexedEntry GetIndexedEntry<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression) => (SettingsIndexedEntry) EntryOf(lambdaExpression);

    internal static SettingsKey KeyOf(Type keyClass) =>
      ourKeys.GetOrAdd(keyClass, type => new SettingsKey(type, type.GetCustomAttribute<SettingsKeyAttribute>()
        ?? throw new ArgumentException(type.FullName + " is not a settings key")));

    internal static SettingsEntry EntryOf(LambdaExpression lambdaExpression)
    {
      var body = lambdaExpression.Body;
      while (body is UnaryExpression unary) body = unary.Operand;
      var name = ((MemberExpression) body).Member.Name;
      return KeyOf(lambdaExpression.Parameters[0].Type).Entries.FirstOrDefault(entry => entry.LocalName == name)
        ?? throw new ArgumentException(name + " is not a settings entry");
    }

    /// <summary>A value of the entry's type from what is kept: the value itself, its text (as a file holds it) or null.</summary>
    internal static object Convert(object value, Type type)
    {
      if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
      if (type.IsInstanceOfType(value)) return value;
      var text = value as string ?? ToText(value);
      if (type.IsEnum) return Enum.Parse(type, text);
      if (type == typeof(Guid)) return Guid.Parse(text);
      if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
      if (typeof(IConvertible).IsAssignableFrom(type)) return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
      return type.GetMethod("Parse", new[] { typeof(string) })?.Invoke(null, new object[] { text })
        ?? throw new NotSupportedException("Settings can't hold values of " + type.FullName);
    }

    internal static string ToText(object value) =>
      value is DateTime time ? time.ToString("o", CultureInfo.InvariantCulture)
      : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

    internal static string Escape(object index) => Uri.EscapeDataString(ToText(index));
    internal static object Unescape(string text, Type indexType) => Convert(Uri.UnescapeDataString(text), indexType);
  }
}

namespace JetBrains.Application.Settings.WellKnownRootKeys
{
  [SettingsKey(typeof(System.Reflection.Missing), "Environment settings")]
  public class EnvironmentSettings { }
}

namespace JetBrains.Application.Communication
{
  using JetBrains.Application.Settings;

  [SettingsKey(typeof(System.Reflection.Missing), "Web proxy settings")]
  public class WebProxySettings
  {
    [SettingsEntry(false, "Whether to use the proxy given here")] public bool IsCustomProxy;
    [SettingsEntry("", "Proxy host name")] public string Hostname;
    [SettingsEntry(0, "Proxy port")] public int Port;
    [SettingsEntry("", "Proxy user name")] public string Username;
    [SettingsEntry("", "Proxy password")] public string Password;
  }
}
