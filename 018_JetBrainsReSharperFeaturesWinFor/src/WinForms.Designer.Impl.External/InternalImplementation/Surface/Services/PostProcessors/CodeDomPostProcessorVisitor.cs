/*
 * Visitor whose per-object hook passes each CodeObject reached by the base
 * WinFormsCodeDomVisitorBase walk to the CodeObjectProcessor given as context.
 */
using System.CodeDom;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Services;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors
{
    public class CodeDomPostProcessorVisitor : WinFormsCodeDomVisitorBase<CodeObjectProcessor>
    {
        public override void VisitCodeObject(CodeObject codeObject, CodeObjectProcessor context)
        {
            context.Process(codeObject);
        }
    }
}
