using System;
using System.Collections;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Linq;
using JetBrains.Diagnostics;
using JetBrains.Util;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Serialization;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.ReSharper.Features.WinForms.Designer.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface
{
    public class JetDesignerLoader : CodeDomDesignerLoader
    {
        private readonly JetDesignSurface mySurface;
        private readonly ISignal<DesignerStructureUpdate> myDesignerUpdate;
        private readonly CodeDomLocalizationProvider myLocalizationProvider;
        private readonly IServiceContainer myServiceContainer;

        private readonly JetResourceService myResourceService;
        private readonly JetDesignerStateService myStateService;
        private readonly JetComponentChangeTrackingService myComponentChangeTrackingService;
        private readonly IDesignerChangeService myDesignerChangeService;

        private JetUndoEngine myUndoEngine;

        public bool InitiallyLoaded { get; private set; }

        public JetDesignerLoader(
            JetDesignSurface surface,
            ISignal<DesignerStructureUpdate> designerUpdate)
        {
            mySurface = surface;
            myDesignerUpdate = designerUpdate;
            // This is the surface's own container; serialization providers and the type resolution
            // service are read from it.
            myServiceContainer = surface.Container;
            try
            {
                // When the localization provider is not available, the field stays null and
                // Initialize does not register it.
                myLocalizationProvider = new CodeDomLocalizationProvider(
                    myServiceContainer, CodeDomLocalizationModel.PropertyReflection);
            }
            catch (NotImplementedException)
            {
                // Mono's System.Design has no localization provider: localizable values are then serialized as code
            }
            TypeResolutionService = myServiceContainer.GetService<ITypeResolutionService>();
            // The `as` cast leaves this null if the registered resource service is not a
            // JetResourceService.
            myResourceService = mySurface.GetService<IResourceService>() as JetResourceService;

            myStateService = mySurface.GetService<JetDesignerStateService>();
            myDesignerChangeService = mySurface.GetService<IDesignerChangeService>();
            myComponentChangeTrackingService = mySurface.GetService<JetComponentChangeTrackingService>();
        }

        /// <summary>
        /// Set by Reload and cleared in OnEndLoad; while it is set, Flush does not serialize.
        /// </summary>
        protected bool Reloading { get; set; }

        public void Load(CodeCompileUnit designerCompileUnit)
        {
            DesignerCompileUnit = designerCompileUnit;
            mySurface.BeginLoad(this);
        }

        public void Load(Type type)
        {
            mySurface.BeginLoad(type);
        }

        public void Reload(CodeCompileUnit newDesignerCompileUnit)
        {
            var designSurfaceManager = mySurface.GetService<DesignSurfaceManager>();
            // This surface is made the active one before it is reloaded.
            designSurfaceManager.ActiveDesignSurface = mySurface;

            Reloading = true;
            DesignerCompileUnit = newDesignerCompileUnit;
            // NoFlush keeps pending edits from being written back before the new unit is loaded
            // over them.
            base.Reload(ReloadOptions.NoFlush);
        }

        private CodeCompileUnit DesignerCompileUnit { get; set; }

        protected override CodeDomProvider CodeDomProvider { get; }

        protected override ITypeResolutionService TypeResolutionService { get; }

        protected override void Initialize()
        {
            // The base loader must be initialized before its serialization manager is read.
            base.Initialize();

            var serializationManager = myServiceContainer.GetService<IDesignerSerializationManager>()
                                           .NotNull("IDesignerSerializationManager != null");
            serializationManager.AddSerializationProvider(new JetSerializationProvider(myServiceContainer));
            if (myLocalizationProvider != null)
                serializationManager.AddSerializationProvider(myLocalizationProvider);

            // The engine is registered first and then read back through the service lookup;
            // OnBeginLoad depends on myUndoEngine being set here.
            mySurface.AddService(new JetUndoEngine(mySurface));
            myUndoEngine = mySurface.GetService<JetUndoEngine>();
        }

        protected override void OnBeginLoad()
        {
            // With undo off during load, the components created while loading are not recorded as
            // undoable steps.
            myUndoEngine.EnableUndoRedo = false;
            base.OnBeginLoad();
        }

        protected override CodeCompileUnit Parse()
        {
            // Base loading deserializes whatever unit Load or Reload stored last.
            return DesignerCompileUnit;
        }

        protected override void Write(CodeCompileUnit unit)
        {
            DesignerCompileUnit = unit;
        }

        public void ForceFlush()
        {
            // Setting Modified forces the serialization branch of Flush even when nothing has
            // changed.
            Modified = true;
            Flush();
        }

        protected override void OnEndLoad(bool successful, ICollection errors)
        {
            // Set even when loading fails, so DisplayControl reloads from then on.
            InitiallyLoaded = true;

            myUndoEngine.EnableUndoRedo = true;

            if (successful)
            {
                myStateService.StateChanged(ExternalDesignerState.READY);
            }

            if (Reloading)
            {
                Reloading = false;
            }

            base.OnEndLoad(successful, errors);
        }

        public override void Flush()
        {
            // Modified is set by the base loader when the design changes, or by ForceFlush.
            if (Modified && !Reloading)
            {
                // The base flush serializes the design through Write, so DesignerCompileUnit holds
                // the new unit when the next line runs.
                base.Flush();

                var unit = mySurface.GetService<IJetDesignerUnitPostProcessor>().Process(DesignerCompileUnit);
                var info = unit.ToTransferableInfo();

                var resources = myResourceService.Flush();
                myStateService.StateChanged(ExternalDesignerState.READY);

                // Tracked changes are read and cleared only when DesignerStateChanged is true;
                // otherwise null is fired even though the unit was serialized.
                myDesignerUpdate.Fire(myDesignerChangeService.DesignerStateChanged
                                          ? new DesignerStructureUpdate(
                                              info.Item1, info.Item2, resources?.ToArray(),
                                              myComponentChangeTrackingService.DumpChangedElements())
                                          : null);
            }
            else
            {
                myStateService.StateChanged(ExternalDesignerState.READY);
                // A null update still tells listeners that a flush finished and the designer is
                // ready.
                myDesignerUpdate.Fire(null);
            }
        }
    }
}
