/*
 * Provides four extension methods that each swap the surface's DesignerOptionService for a
 * different subclass: snap lines, a grid of a given size, a grid without snapping, or no guides.
 * All four follow the same steps. Each fetches the IServiceContainer from the surface and asserts
 * it is non-null, removes any DesignerOptionService already registered, and then adds its own.
 * Because each call replaces the last, only the most recent call decides the designer's layout
 * options.
 */
using System.ComponentModel.Design;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Options;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface
{
    public static class DesignSurfaceExtensions
    {
        /// <summary>
        ///   Enable SnapLines, replacing any previously registered designer options.
        /// </summary>
        public static void ActivateSnapLines(
            [NotNull] this DesignSurface surface)
        {
            // The surface must expose IServiceContainer; a missing container fails the NotNull
            // assertion instead of continuing with null.
            IServiceContainer serviceProvider = (IServiceContainer)surface.GetService(typeof(IServiceContainer))
                .NotNull("serviceProvider != null");
            // Only an instance of DesignerOptionService is removed; the `as` cast turns anything
            // else into null.
            var designerOptionService = serviceProvider.GetService(typeof(DesignerOptionService)) as DesignerOptionService;
            if (designerOptionService != null)
            {
                // The old entry must be removed first, because a standard ServiceContainer throws
                // when a second service of the same type is added.
                serviceProvider.RemoveService(typeof(DesignerOptionService));
            }

            // After this call the snap-line subclass answers every DesignerOptionService lookup on
            // the surface.
            DesignerOptionService hooker = new DesignerOptionServiceExt4SnapLines();
            serviceProvider.AddService(typeof(DesignerOptionService), hooker);
        }

        /// <summary>
        ///   Enable grid.
        /// </summary>
        public static void ActivateGrid(
            [NotNull] this DesignSurface surface,
            Size gridSize)
        {
            IServiceContainer serviceProvider = (IServiceContainer)surface.GetService(typeof(IServiceContainer))
                .NotNull("serviceProvider != null");
            var designerOptionService = serviceProvider.GetService(typeof(DesignerOptionService)) as DesignerOptionService;
            if (designerOptionService != null)
            {
                serviceProvider.RemoveService(typeof(DesignerOptionService));
            }

            // The caller's size goes straight to the option service, for example new Size(8, 8)
            // for an 8-by-8 pixel grid.
            DesignerOptionService grid = new DesignerOptionServiceExt4Grid(gridSize);
            serviceProvider.AddService(typeof(DesignerOptionService), grid);
        }

        /// <summary>
        ///   Enable pure grid without snapping.
        /// </summary>
        public static void ActivateGridWithoutSnapping(
            [NotNull] this DesignSurface surface,
            Size gridSize)
        {
            IServiceContainer serviceProvider = (IServiceContainer)surface.GetService(typeof(IServiceContainer))
                .NotNull("serviceProvider != null");
            var designerOptionService = serviceProvider.GetService(typeof(DesignerOptionService)) as DesignerOptionService;
            if (designerOptionService != null)
            {
                serviceProvider.RemoveService(typeof(DesignerOptionService));
            }
            // Takes the same grid size as ActivateGrid but installs a different subclass.
            DesignerOptionService grid = new DesignerOptionServiceExt4GridWithoutSnapping(gridSize);

            serviceProvider.AddService(typeof(DesignerOptionService), grid);
        }

        public static void ActivateNoGuides(
            [NotNull] this DesignSurface surface)
        {
            IServiceContainer serviceProvider = (IServiceContainer)surface.GetService(typeof(IServiceContainer))
                .NotNull("serviceProvider != null");
            var designerOptionService = serviceProvider.GetService(typeof(DesignerOptionService)) as DesignerOptionService;
            if (designerOptionService != null)
            {
                serviceProvider.RemoveService(typeof(DesignerOptionService));
            }
            // Replaces whatever guides were active with the no-guides option service.
            DesignerOptionService noGuide = new DesignerOptionServiceExt4NoGuides();

            serviceProvider.AddService(typeof(DesignerOptionService), noGuide);
        }
    }
}
