// Stand-in for Xamarin.Forms bindable objects: values of bindable properties, held per object, with the property's
// change handler called when a value changes.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
  public sealed class BindableProperty
  {
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

    private BindableProperty(Type returnType, object defaultValue, BindingPropertyChangedDelegate propertyChanged)
    {
      ReturnType = returnType;
      DefaultValue = defaultValue;
      PropertyChanged = propertyChanged;
    }

    /// <summary>
    /// Name and declaring type are dropped here; Xamarin.Forms keeps them as PropertyName and
    /// DeclaringType.
    /// </summary>
    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType,
      object defaultValue = null, BindingPropertyChangedDelegate propertyChanged = null) =>
      new BindableProperty(returnType, defaultValue, propertyChanged);

    public Type ReturnType { get; }
    public object DefaultValue { get; }
    internal BindingPropertyChangedDelegate PropertyChanged { get; }
  }

  public abstract class BindableObject
  {
    private readonly Dictionary<BindableProperty, object> myValues = new Dictionary<BindableProperty, object>();

    public object GetValue(BindableProperty property) =>
      myValues.TryGetValue(property, out var value) ? value : property.DefaultValue;

    /// <summary>
    /// Only the property's handler runs here; Xamarin.Forms also raises the object's
    /// PropertyChanged event.
    /// </summary>
    public void SetValue(BindableProperty property, object value)
    {
      var oldValue = GetValue(property);
      myValues[property] = value;
      if (!Equals(oldValue, value)) property.PropertyChanged?.Invoke(this, oldValue, value);
    }

    public void ClearValue(BindableProperty property)
    {
      var oldValue = GetValue(property);
      myValues.Remove(property);
      if (!Equals(oldValue, property.DefaultValue)) property.PropertyChanged?.Invoke(this, oldValue, property.DefaultValue);
    }
  }

  public sealed class NameScope
  {
    public static readonly BindableProperty NameScopeProperty =
      BindableProperty.Create("NameScope", typeof(NameScope), typeof(NameScope));
  }
}
