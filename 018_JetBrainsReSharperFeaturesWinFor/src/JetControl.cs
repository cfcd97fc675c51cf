/*
 * Hosts a WinForms design surface beside a property grid in a split container. The constructor
 * creates the surface, builds the child controls and wires three things: selection changes refresh
 * the grid, added components are re-fired through the ComponentAdded signal, and the surface's
 * Loaded event goes to OnSurfaceIsLoaded. DisplayControl sends a CodeDom unit to the surface's
 * loader, which loads it the first time and reloads it afterwards. Once loading ends, the handler
 * either shows the load errors as a label or docks the surface view into the designer panel,
 * routes its key presses to the keyboard service and tries to focus it. Flush and ForceFlush hand
 * off to the surface and its loader.
 */
using System;
using System.CodeDom;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Keyboard;
using JetBrains.Rd.Base;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls
{
    public class WindowsFormsDesignerSurfaceControl : DesignerUserControl
    {
        private readonly Lifetime myLifetime;
        [NotNull] private readonly JetDesignSurface mySurface;
        public Signal<object> ComponentAdded { get; } = new Signal<object>();

        public WindowsFormsDesignerSurfaceControl(
                Lifetime lifetime,
                [NotNull] IServiceProvider parentProvider)
        {
            myLifetime = lifetime;
            mySurface = new JetDesignSurface(parentProvider);
            // Runs before any handler is attached, because the selection handler uses
            // jetPropertyGrid and OnSurfaceIsLoaded uses designerPanel, and both fields are
            // created here.
            InitializeComponent();
            mySurface.Loaded += OnSurfaceIsLoaded;

            var designerHost = mySurface.GetService<IDesignerHost>()
                .NotNull("mySurface.GetService<IDesignerHost>() != null");

            var selectionService = designerHost.GetService<ISelectionService>()
                .NotNull("myDesignerHost.GetService<ISelectionService>() != null");

            // The grid receives the whole selection service, not one component, on every selection
            // change.
            selectionService.SelectionChanged += (_, __) => jetPropertyGrid.SetSelectedObject(selectionService);

            // Each activation replaces the registered option service, so this call and the one in
            // InitializeSurface install the same snap-line options.
            mySurface.ActivateSnapLines();
            var changeService = mySurface.GetService<IComponentChangeService>()
                .NotNull("changeService != null");
            // The signal carries the ComponentEventArgs, not the component itself.
            changeService.ComponentAdded += (sender, args) => ComponentAdded.Fire(args);
        }

        public DesignSurface DesignSurface => mySurface;

        protected override void InitializeSurface()
        {
            mySurface.ActivateSnapLines();
        }

        public override void DisplayControl(CodeCompileUnit designerCompileUnit)
        {
            var stateService = mySurface.GetService<JetDesignerStateService>();
            // AdviseOnce handles only the first value within myLifetime, and that value is
            // ignored, so the parent's window handle is reported once as a decimal string; Parent
            // must be set by then.
            stateService.IsLoaded.AdviseOnce(myLifetime, (isLoaded =>
            {
                var windowIdService = mySurface.GetService<JetWindowIdService>();
                windowIdService.UpdateWindowId(Parent.Handle.ToString());
            }));

            var loader = mySurface.GetService<JetDesignerLoader>();
            // InitiallyLoaded is set at the end of every load, even a failed one, so every call
            // after the first goes to Reload; a call made while the first load is still running is
            // dropped.
            if (!loader.InitiallyLoaded)
            {
                if (loader.Loading)
                {
                    return;
                }

                loader.Load(designerCompileUnit);
            }
            else
            {
                loader.Reload(designerCompileUnit);
            }
        }

        public override void DisplayControl(Type rootComponentType)
        {
            // Loading by type skips the InitiallyLoaded check and the compile-unit path.
            mySurface.GetService<JetDesignerLoader>().Load(rootComponentType);
        }

        private void SetFocus()
        {
            // Focus goes to the first child of the view's first child, and only when that first
            // child's type is named "OverlayControl"; any other layout leaves focus as it is.
            if (!(mySurface.View is Control view))
            {
                return;
            }
            try
            {
                var overlayControl = view.Controls[0];
                if (overlayControl.GetType().Name != "OverlayControl")
                {
                    return;
                }

                var child = overlayControl.Controls[0];
                child.Focus();
            }
            catch (Exception)
            {
                
            }
        }

        private void OnSurfaceIsLoaded(object sender, LoadedEventArgs e)
        {
            if (mySurface.LoadErrors.Count > 0)
            {
                // The surface view is not shown when loading produced errors; the panel holds a
                // full-size label with the printed errors.
                var errorLabel = new Label
                {
                    Text = mySurface.LoadErrors.PrintToString(),
                    Dock = DockStyle.Fill,
                    Parent = designerPanel
                };
                errorLabel.Parent = designerPanel;
                return;
            }

            if (!(mySurface.View is Control control))
            {
                return;
            }
            control.Dock = DockStyle.Fill;
            control.Parent = designerPanel;
            // The keyboard service is looked up again on each key press.
            control.KeyDown += (o, args) => mySurface.GetService<IDesignerKeyboardService>().HandleKey(args.KeyData);
            SetFocus();
        }

        private void jetPropertyGrid_SelectedObjectsChanged(object sender, EventArgs e)
        {
            if (!(jetPropertyGrid.SelectedObject is Component component))
            {
                return;
            }
            // The grid takes the component's site, and the events tab type is added again each
            // time the selected objects change.
            jetPropertyGrid.Site = component.Site;
            jetPropertyGrid.PropertyTabs.AddTabType(typeof(System.Windows.Forms.Design.EventsTab));
            jetPropertyGrid.ShowEvents(true);
        }

        public void Flush()
        {
            mySurface.Flush();
        }

        public void ForceFlush()
        {
            mySurface.GetService<JetDesignerLoader>().ForceFlush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region WinForms Designer generated code
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel designerPanel;
        internal JetPropertyGrid jetPropertyGrid;
        private System.Windows.Forms.SplitContainer splitContainer;

        private void InitializeComponent()
        {
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.jetPropertyGrid = new JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls.JetPropertyGrid();
            this.designerPanel = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point( 0, 0 );
            this.splitContainer.Margin = new System.Windows.Forms.Padding( 4, 5, 4, 5 );
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add( this.jetPropertyGrid );
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add( this.designerPanel );
            this.splitContainer.Size = new System.Drawing.Size( 1664, 1059 );
            this.splitContainer.SplitterDistance = 331;
            this.splitContainer.TabIndex = 0;
            // 
            // jetPropertyGrid
            // 
            this.jetPropertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.jetPropertyGrid.Location = new System.Drawing.Point( 0, 0 );
            this.jetPropertyGrid.Margin = new System.Windows.Forms.Padding( 6 );
            this.jetPropertyGrid.Name = "jetPropertyGrid";
            this.jetPropertyGrid.Size = new System.Drawing.Size( 331, 1059 );
            this.jetPropertyGrid.TabIndex = 1;
            this.jetPropertyGrid.SelectedObjectsChanged += new System.EventHandler( this.jetPropertyGrid_SelectedObjectsChanged );
            // 
            // designerPanel
            // 
            this.designerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.designerPanel.Location = new System.Drawing.Point( 0, 0 );
            this.designerPanel.Margin = new System.Windows.Forms.Padding( 4, 5, 4, 5 );
            this.designerPanel.Name = "designerPanel";
            this.designerPanel.Size = new System.Drawing.Size( 1329, 1059 );
            this.designerPanel.TabIndex = 0;
            // 
            // WindowsFormsDesignerSurfaceControl
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add( this.splitContainer );
            this.Margin = new System.Windows.Forms.Padding( 4, 5, 4, 5 );
            this.Name = "WindowsFormsDesignerSurfaceControl";
            this.Size = new System.Drawing.Size( 1664, 1059 );
            this.splitContainer.Panel1.ResumeLayout( false );
            this.splitContainer.Panel2.ResumeLayout( false );
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout( false );
            this.ResumeLayout( false );

        }
        #endregion
    }
}
