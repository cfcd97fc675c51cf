/*
 * An assembly loader that keeps a growing set of searchable assemblies. The set starts with the
 * core library, the CodeDom assembly, the WinForms design assembly and this designer's own
 * assembly, and each assembly the base loader finds by name is added to it. A HashSet keeps each
 * assembly once, and null results are never added.
 */
using System.Collections.Generic;
using System.Reflection;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading;
using JetBrains.Util;
using System.CodeDom;
using System.Windows.Forms.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface
{
    public class WinFormsDesignerAssemblyLoader : DesignerAssemblyLoader
    {
        public WinFormsDesignerAssemblyLoader(
                ILogger logger,
                params FileSystemPath[] knownDirectories)
            : base(logger, knownDirectories)
        {
            var assemblies = new HashSet<Assembly>();

            assemblies.Add(typeof(object).Assembly);
            assemblies.Add(typeof(CodeCompileUnit).Assembly);
            assemblies.Add(typeof(ComponentEditorForm).Assembly);
            assemblies.Add(typeof(JetDesignSurface).Assembly);

            SearchableAssemblies = assemblies;
        }

        public HashSet<Assembly> SearchableAssemblies { get; }

        public override Assembly GetAssemblyByName(string fullAssemblyName)
        {
            var assembly = base.GetAssemblyByName(fullAssemblyName);
            if (assembly == null)
            {
                return null;
            }

            // Assemblies are only ever added to the set, so it grows as names are resolved.
            SearchableAssemblies.Add(assembly);
            return assembly;
        }
    }
}
