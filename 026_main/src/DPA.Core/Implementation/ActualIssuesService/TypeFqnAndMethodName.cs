using DPA.Plugin.Model;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  /// <summary>What names a method across builds of its module: its type's full name and its name.</summary>
  public readonly record struct TypeFqnAndMethodName
  {
    public readonly string TypeFqn;
    public readonly string MethodName;

    public TypeFqnAndMethodName(string typeFqn, string methodName)
    {
      TypeFqn = typeFqn;
      MethodName = methodName;
    }

    public TypeFqnAndMethodName(Method method) : this(method.NameParts.NamespaceAndType, method.NameParts.Name)
    {
    }
  }
}
