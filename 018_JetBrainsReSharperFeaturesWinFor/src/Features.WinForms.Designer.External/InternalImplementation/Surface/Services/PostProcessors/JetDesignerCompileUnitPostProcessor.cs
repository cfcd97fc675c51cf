/*
 * Runs the given CodeObjectProcessor's actions over a CodeDOM compile unit by walking it with a
 * new CodeDomPostProcessorVisitor. The unit is changed in place, and the same instance is
 * returned.
 */
using System.CodeDom;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors
{
    public class JetDesignerCompileUnitPostProcessor : IJetDesignerUnitPostProcessor
    {
        private readonly CodeObjectProcessor myProcessor;

        public JetDesignerCompileUnitPostProcessor(CodeObjectProcessor processor)
        {
            myProcessor = processor;
        }

        public CodeCompileUnit Process(CodeCompileUnit unit)
        {
            var visitor = new CodeDomPostProcessorVisitor();
            visitor.VisitCodeCompileUnit(unit, myProcessor);

            return unit;
        }
    }
}
