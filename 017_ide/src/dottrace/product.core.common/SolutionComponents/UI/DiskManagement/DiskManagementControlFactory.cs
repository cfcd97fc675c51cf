/*
 * Builds the temporary-snapshot storage toolbar for the IDE host and keeps it live. The
 * constructor derives two reactive values from the recent-snapshots collection's temporary list:
 * whether it has any entries, and the total size of its temporary snapshots. It then publishes the
 * control built from them to the host for as long as the component's lifetime lasts. The toolbar
 * shows the used size, a Clean Up link and a link to the auto-cleanup options page. The Clean Up
 * link is enabled only while snapshots exist and opens a confirmation dialog whose Yes button
 * removes them.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Application.UI.PersistentState;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Navigation;
using JetBrains.Common.Util.Units;
using JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;
using JetBrains.Util;
using FontStyle = System.Drawing.FontStyle;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Ui.DiskManagement
{
    [SolutionComponent]
    public class DiskManagementControlFactory
    {
        private readonly IDialogHost myDialogHost;
        private readonly IShellLocks myLocks;
        private readonly IconHostBase myIconHostBase;
        private readonly IRecentSnapshotsCollection myRecentSnapshotsCollection;
        private readonly IDataProvider<long> myUsedTempSpaceProvider;
        private readonly IOptionsDialogViewOwner myOptionsUtils;
        /// <summary>
        /// True while the temporary snapshots list is non-empty; it drives both the Clean Up link's
        /// Enabled state and the guard in its click handler.
        /// </summary>
        private readonly IDataSink<bool> myHaveSnapshots;

        public DiskManagementControlFactory(Lifetime lifetime,
            IDialogHost dialogHost,
            IShellLocks locks,
            IconHostBase iconHostBase,
            IRecentSnapshotsCollection recentSnapshotsCollection,
            IOptionsDialogViewOwner optionsUtils,
            DotTraceHostContainerBase hostContainer)
        {
            myDialogHost = dialogHost;
            myLocks = locks;
            myIconHostBase = iconHostBase;
            myRecentSnapshotsCollection = recentSnapshotsCollection;
            myOptionsUtils = optionsUtils;
            var tempSnapshotsProvider = myRecentSnapshotsCollection.TempSnapshots.ToDataProvider(lifetime).DeferUpdate();
            myHaveSnapshots = tempSnapshotsProvider.Transform(
                l => !l.IsNullOrEmpty()
                ).ToSink(lifetime);

            // Sums Size.Value only over entries flagged IsTemporary; for example, temporary
            // entries of 10 MB and 5 MB plus one entry that is not temporary give 15 MB.
            myUsedTempSpaceProvider = tempSnapshotsProvider.Transform(list =>
            {
                long size = 0;
                foreach (var snapshot in list)
                {
                    if(snapshot.IsTemporary)
                        size += snapshot.Size.Value;
                }

                return size;
            });
            

            // The control is built and assigned to the host when the bracket opens, and the host
            // slot is reset to null when the lifetime terminates, so the toolbar disappears
            // together with this component.
            lifetime.Bracket(
                () => hostContainer.RdHost.DiskManagementToolbar.Value = BuildControl(lifetime),
                () => hostContainer.RdHost.DiskManagementToolbar.Value = null
            );

            
        }

        private BeDialog BuildCleanupDialog(Lifetime lt)
        {
            var text = new RichText("This will permanently delete all snapshots from the temporary storage.\n")
                .Append("The snapshots saved in other locations will not be affected.\n\n")
                .Append("Do you want to proceed?");
            var innerMargin = new BeMarginItem(BeMarginType.PixelScaled, 1);
            var margin = new BeMargin(innerMargin, innerMargin, innerMargin, innerMargin);
            // Yes and No are custom buttons bound to lt; only Yes carries an action,
            // ProceedCleanup, while No just closes the dialog as its cancel button.
            return text.GetBeRichText().WithMargin(margin).InDialog("Clean Up Temporary Snapshot Storage", nameof(DiskManagementControlFactory) + "." + nameof(BuildCleanupDialog))
                        .WithCustomButton("Yes", lt, ProceedCleanup, BeCommonBehavior.IsDefaultButton | BeCommonBehavior.DialogOkButton)
                        .WithCustomButton("No", lt, null, BeCommonBehavior.DialogCancelButton | BeCommonBehavior.IsDefaultCancelButton);
        }

        private void ProceedCleanup()
        {
            // Copied into a list first so the removals below run over a fixed set of entries
            // rather than over the live collection they may change.
            var snapshotsToRemove = myRecentSnapshotsCollection.TempSnapshots.
                Where(sn => sn.IsTemporary)
                .ToList();

            foreach (var snapshot in snapshotsToRemove)
            {
                myRecentSnapshotsCollection.TryRemoveSnapshot(snapshot, true, false);
            }
        }

        private BeControl BuildControl(Lifetime lifetime)
        {
            var grid = BeControls.GetGrid(GridOrientation.Horizontal);
            var icon = DotTraceCoreThemedIcons.TempStorage.Id;


            var beIcon = icon.GetBeIcon(myIconHostBase);
            var text = BeControls.GetRichText("Temporary snapshot storage: ");

            var beUsed = 
                   myUsedTempSpaceProvider
                   .Transform(sizeInBytes =>
                    {
                        // Zero or fewer bytes is shown as the literal "0 MB" instead of being
                        // passed to the converter; other sizes are formatted for the current
                        // culture and drawn bold.
                        var size = sizeInBytes > 0 ? FileSizeToStringConverter.Convert(sizeInBytes, CultureInfo.CurrentCulture) : "0 MB";
                        return new RichText(size, new TextStyle(FontStyle.Bold));
                    }
                ).ToProperty(lifetime, "UsedSpace")
                .GetBeRichText(lifetime);

            var link = BeControls.GetLinkButton("Clean Up", lifetime, () =>
            {
                // Rechecked at click time because the binding below only disables the link; with
                // nothing to remove, no dialog is shown.
                if (myHaveSnapshots.Value)
                {
                    myDialogHost.Show(BuildCleanupDialog);
                }
            });

            myHaveSnapshots.Provider.BindToRd(lifetime, link.Enabled);

            var configureLink = BeControls.GetLinkButton("Configure auto-cleanup", lifetime, () =>
            {
                myOptionsUtils.Show(new OptionsDialogParameters
                {
                    Page = "DotTraceVsGeneral"
                });
            });

            grid.AddElement(beIcon);
            grid.AddElement(text);
            grid.AddElement(beUsed);
            grid.AddElement(link);
            grid.AddElement(configureLink);

            // a is applied twice and b and c once each, giving a one-pixel margin on two sides and
            // space-unit margins of 2 and 4 on the other two.
            var a = new BeMarginItem(BeMarginType.Pixel, 1);
            var b = new BeMarginItem(BeMarginType.SpaceUnit, 2);
            var c = new BeMarginItem(BeMarginType.SpaceUnit, 4);
            var margin = new BeMargin(a, b, a, c);
            return grid.WithMargin(margin);
        }
    }
}
