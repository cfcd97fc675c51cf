/*
 * Records component renames and affected component names between flushes, using
 * IComponentChangeService events. Every event handler returns early while the designer host is
 * loading, so components created during loading are not recorded. DumpChangedElements returns both
 * collections and clears them, so each change is reported once per flush. The rename map uses a
 * component's name before its first recorded rename as the key and its latest name as the value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
    public class JetComponentChangeTrackingService
    {
        private readonly Dictionary<string, string> myRenamedComponents = new Dictionary<string, string>();
        private readonly HashSet<string> myAffectedElements = new HashSet<string>();

        public JetComponentChangeTrackingService(
            [NotNull] IServiceProvider container)
        {
            var designerHost = container.GetService<IDesignerHost>();
            var changeService = container.GetService<IComponentChangeService>();
            changeService.ComponentRename += (sender, args) =>
            {
                if (designerHost.Loading)
                {
                    return;
                }
                
                // A name already in the affected set is updated in place and no rename is
                // recorded; for example, adding button1 and then renaming it to ok leaves the
                // affected set {ok} and no renames.
                var wasRenamed = myAffectedElements.Contains(args.OldName);
                if(wasRenamed)
                {
                    myAffectedElements.Remove(args.OldName);
                    myAffectedElements.Add(args.NewName);
                    return;
                }

                // The result is used as the key of an earlier rename, so renaming a to b and then
                // b to c leaves a single entry, a to c.
                var oldName = myRenamedComponents.FindKey(args.OldName);
                if (oldName != null)
                {
                    myRenamedComponents[oldName] = args.NewName;
                    return;
                }

                myRenamedComponents[args.OldName] = args.NewName;
            };
            changeService.ComponentRemoved += (sender, args) =>
            {
                if (designerHost.Loading)
                {
                    return;
                }
                // A removed component's name stays in the affected set until the next dump.
                var componentName = args.Component.Site.Name;
                myAffectedElements.Add(componentName);
            };
            changeService.ComponentAdded += (sender, args) =>
            {
                if (designerHost.Loading)
                {
                    return;
                }
                myAffectedElements.Add(args.Component.Site.Name);
            };
            changeService.ComponentChanged += (sender, args) =>
            {
                if (designerHost.Loading)
                {
                    return;
                }
                // A changed object that is not a component, or has no site or name, is skipped.
                var componentName = (args.Component as IComponent)?.Site?.Name;
                if (componentName == null)
                {
                    return;
                }
                myAffectedElements.Add(componentName);
            };
        }

        private DesignerRenamedElement[] DumpRenamedElements()
        {
            var elements = new List<DesignerRenamedElement>();
            foreach (var (name, newName) in myRenamedComponents)
            {
                elements.Add(new DesignerRenamedElement(name, newName));
            }

            // Cleared after copying, so a rename is reported in only one dump.
            myRenamedComponents.Clear();
            return elements.ToArray();
        }

        private string[] DumpAffectedElements()
        {
            var affectedArray = myAffectedElements.ToArray();
            myAffectedElements.Clear();
            return affectedArray;
        }

        public DesignerChangedElements DumpChangedElements()
        {
            return new DesignerChangedElements(DumpRenamedElements(), DumpAffectedElements());
        }
    }
}
