/*
 * Holds fixed captions for dotTrace IDE actions and menus; an ampersand before a letter, as in
 * "&Performance", marks the menu access key.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
    public class DotTraceActionText
    {
        public const string ShowSnapshotList = "Performance Profiler";
        public const string ShowSnapshotListFromProfile = "Show dotTrace &Performance Profiler";

        /// <summary>
        /// OpenInViewerImpl and SaveTempSnapshotAction give the same captions as literals in their
        /// Action attributes, so editing these constants does not change those menu items.
        /// </summary>
        public const string OpenInViewer = "Open in standalone dotTrace";
        public const string OpenTimelineSnapshot = "Open Snapshot...";
        public const string ReprocessTimelineSnapshot = "Reprocess Snapshot...";

        public const string OpenInVS = "Open in Visual Studio";
        public const string SaveSnapshot = "Save To...";
        public const string ShowInExplorer = "Show in Explorer";
    }
}
