/*
 * Design surface that exposes its protected service container publicly, so JetDesignerLoader can
 * resolve services through it.
 */
using System;
using System.ComponentModel.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface
{
    public class JetDesignSurface : DesignSurface
    {
        public JetDesignSurface(IServiceProvider parentProvider) : base(parentProvider)
        {
        }

        public IServiceContainer Container => ServiceContainer;
    }
}
