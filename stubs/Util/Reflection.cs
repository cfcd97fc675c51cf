// Stand-in for JetBrains.Reflection's helpers: a field or property of an object read and written by its name.
using System;
using System.Reflection;

namespace JetBrains.Reflection
{
  public static class ReflectionEx
  {
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static object GetFieldOrPropertyValue(this object target, string name) =>
      target.GetType().GetProperty(name, Members) is PropertyInfo property ? property.GetValue(target)
      : target.GetType().GetField(name, Members)?.GetValue(target) ?? throw new MissingMemberException(target.GetType().Name, name);

    public static object GetDynamicFieldOrProperty(this object target, string name) => target.GetFieldOrPropertyValue(name);

    /// <summary>Sets the field or property, the value converted to its type (an enum from its name or number).</summary>
    public static void SetDynamicFieldOrProperty(this object target, string name, object value)
    {
      var property = target.GetType().GetProperty(name, Members);
      var field = property == null ? target.GetType().GetField(name, Members) : null;
      var type = property?.PropertyType ?? field?.FieldType ?? throw new MissingMemberException(target.GetType().Name, name);
      var converted = value == null || type.IsInstanceOfType(value) ? value : type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
      if (property != null) property.SetValue(target, converted);
      else field.SetValue(target, converted);
    }
  }
}
