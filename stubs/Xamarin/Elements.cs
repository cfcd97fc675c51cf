// Stand-in for the Xamarin.Forms elements the hot reload agent handles: application, pages, views, layouts, resources
// and Shell. No renderer: the calling thread stands for the main thread and animations end at once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
  public class Application : BindableObject
  {
    public Application() { Current = this; }

    public static Application Current { get; set; }

    public ResourceDictionary Resources { get; set; }
  }

  public interface IResourceDictionary { }

  public class ResourceDictionary : IResourceDictionary
  {
    private readonly Dictionary<string, object> myValues = new Dictionary<string, object>();

    public void Add(string key, object value) => myValues.Add(key, value);
    public void Clear() => myValues.Clear();
  }

  public class VisualElement : BindableObject
  {
    /// <summary>Colours are kept by their names.</summary>
    public static readonly BindableProperty BackgroundColorProperty =
      BindableProperty.Create("BackgroundColor", typeof(string), typeof(VisualElement));

    /// <summary>
    /// This stub keeps any opacity as given, while Xamarin.Forms coerces it into the range 0 to 1.
    /// </summary>
    public static readonly BindableProperty OpacityProperty =
      BindableProperty.Create("Opacity", typeof(double), typeof(VisualElement), 1.0);

    public ResourceDictionary Resources { get; set; }

    public double Opacity
    {
      get => (double) GetValue(OpacityProperty);
      set => SetValue(OpacityProperty, value);
    }
  }

  public class View : VisualElement { }

  public class Label : View
  {
    public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(Label));

    public string Text
    {
      get => (string) GetValue(TextProperty);
      set => SetValue(TextProperty, value);
    }
  }

  public abstract class Layout<T> : View where T : View
  {
    public IList<T> Children { get; } = new List<T>();
  }

  public class ToolbarItem : BindableObject { }

  public class Page : VisualElement
  {
    public static readonly BindableProperty TitleProperty = BindableProperty.Create("Title", typeof(string), typeof(Page));

    public string Title
    {
      get => (string) GetValue(TitleProperty);
      set => SetValue(TitleProperty, value);
    }

    public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();

    public event EventHandler Appearing;
    public event EventHandler Disappearing;

    /// <summary>
    /// This stub raises Appearing on every call, unlike Xamarin.Forms, which raises it again only
    /// after SendDisappearing.
    /// </summary>
    public void SendAppearing() => Appearing?.Invoke(this, EventArgs.Empty);
    public void SendDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);
  }

  public class ContentPage : Page
  {
    public static readonly BindableProperty ContentProperty =
      BindableProperty.Create("Content", typeof(View), typeof(ContentPage));

    public View Content
    {
      get => (View) GetValue(ContentProperty);
      set => SetValue(ContentProperty, value);
    }
  }

  public class Shell : Page
  {
    public IList<ShellItem> Items { get; } = new List<ShellItem>();
  }

  public class ShellItem : BindableObject { }

  public interface IQueryAttributable
  {
    void ApplyQueryAttributes(IDictionary<string, string> query);
  }

  public class ShellContent : BindableObject
  {
    /// <summary>The query of the navigation that showed a page, handed to the page when set.</summary>
    internal static readonly BindableProperty QueryAttributesProperty = BindableProperty.Create("QueryAttributes",
      typeof(IDictionary<string, string>), typeof(ShellContent), propertyChanged: (bindable, oldValue, newValue) =>
        (bindable as IQueryAttributable)?.ApplyQueryAttributes((IDictionary<string, string>) newValue));
  }

  /// <summary>An animation curve; animations end at once here.</summary>
  public sealed class Easing
  {
    public static readonly Easing CubicIn = new Easing();
    public static readonly Easing CubicOut = new Easing();
  }

  public static class ViewExtensions
  {
    /// <summary>Returns whether the animation was cancelled.</summary>
    public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null)
    {
      view.Opacity = opacity;
      return Task.FromResult(false);
    }
  }

  public static class Device
  {
    public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
    {
      try
      {
        return Task.FromResult(func());
      }
      catch (Exception e)
      {
        return Task.FromException<T>(e);
      }
    }

    public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => InvokeOnMainThreadAsync<Task<T>>(funcTask).Unwrap();
  }
}
