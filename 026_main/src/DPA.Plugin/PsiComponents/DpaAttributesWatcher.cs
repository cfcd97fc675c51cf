/*
 * Tells the external-annotations machinery which attribute type names to watch. The list holds one
 * name, the suppress-message attribute taken from the codebase filter service.
 */
using System.Collections.Generic;
using DPA.Plugin.Implementation;
using JetBrains.Metadata.Reader.API;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Impl.Reflection2.ExternalAnnotations;

namespace DPA.Plugin.PsiComponents
{
    [PsiSharedComponent]
    public class DpaAttributesWatcher : IExternalAnnotationsAttributeWatcher
    {
        private static readonly IClrTypeName[] ourAttributes =
        {
            CodebaseFilterService.SuppressMessageAttribute
        };


        public IEnumerable<IClrTypeName> AttributeClrNamesToWatch => ourAttributes;
    }
}
