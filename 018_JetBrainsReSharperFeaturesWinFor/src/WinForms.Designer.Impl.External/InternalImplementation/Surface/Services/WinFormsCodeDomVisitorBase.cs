using System.CodeDom;
using System.Collections;
using System.Linq;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Services
{
  /// <summary>Visits every code object of a CodeDom tree, parents before their children: each child held by a property,
  /// and each item of a collection held by a property.</summary>
  public abstract class WinFormsCodeDomVisitorBase<TContext>
  {
    public void VisitCodeCompileUnit(CodeCompileUnit unit, TContext context) => Visit(unit, context);

    public abstract void VisitCodeObject(CodeObject codeObject, TContext context);

    private void Visit(CodeObject codeObject, TContext context)
    {
      VisitCodeObject(codeObject, context);
      foreach (var property in codeObject.GetType().GetProperties().Where(property => property.GetIndexParameters().Length == 0))
      {
        switch (property.GetValue(codeObject))
        {
          case CodeObject child:
            Visit(child, context);
            break;
          case IEnumerable items when !(items is string) && !(items is IDictionary):
            foreach (var item in items.OfType<CodeObject>().ToList())
              Visit(item, context);
            break;
        }
      }
    }
  }
}
