using System.CodeDom;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors
{
  /// <summary>Prepares the designer's CodeDom tree for the IDE before its code is generated.</summary>
  public interface IJetDesignerUnitPostProcessor
  {
    CodeCompileUnit Process(CodeCompileUnit unit);
  }
}
