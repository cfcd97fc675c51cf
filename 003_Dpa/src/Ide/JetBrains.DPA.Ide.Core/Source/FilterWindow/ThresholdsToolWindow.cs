/*
 * Builds the thresholds tab, with one megabyte spinner for each IssueType value, and publishes the
 * grid to dpaModel.ThresholdsTab. Each spinner is bound both ways through an int property: stored
 * byte thresholds flow in through BytesToMBCeiling, and edits flow back to settings through
 * MBToBytes. All bindings and subscriptions live for the lifetime passed to the constructor.
 */
using System;
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.SolutionComponents;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Automation.Options;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Controls;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.IDE.UI.Extensions.Validation;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Feature.Services.UI.Automation;
using JetBrains.Rider.Model.Icons.BeIconModels;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Options;
using JetBrains.UI.Options.Generator;

namespace JetBrains.DPA.Ide.Core.Presentation {
  [UsedImplicitly]
  public class ThresholdsToolWindow {
    private static string PresentIssueType(IssueType issueType) {
      return IssueTypeEx.Present(issueType) + " (MB)";
    }

    public ThresholdsToolWindow(Lifetime lifetime, JetBrains.Rider.Model.DpaModel dpaModel, ThresholdSettings settings) {
      var header = BeControls.GetHeader("Threshold values by issue type");

      var controls = BeControls.GetSpanGrid("auto,auto,*", BeMarginType.Small);
      controls.AddColumnElementToNewRow(header);

      foreach (IssueType issueType in Enum.GetValues(typeof(IssueType))) {
        // This holds the threshold in megabytes, while the settings keep bytes.
        var threshold = new Property<int>(lifetime, "Threshold_" + issueType);

        // Each time the settings sink provides new thresholds, the value for this type is
        // converted to megabytes and pushed into the property.
        settings.Sink
                .Provider
                .TransformSafe(thresholds => thresholds[issueType].BytesToMBCeiling())
                .FlowIntoProperty(lifetime, threshold);

        // Every property change, including one pushed from settings, is converted back to bytes
        // and written through SetThreshold.
        threshold.ToDataProvider()
                 .Subscribe(lifetime, megabytes => settings.SetThreshold(issueType, megabytes.MBToBytes()));

        // The allowed range is 0 to int.MaxValue megabytes, and the label is the presented issue
        // type with a " (MB)" suffix.
        var spinner = threshold.GetBeSpinner(lifetime, 0, int.MaxValue)
                               .WithDescription(PresentIssueType(issueType), lifetime);
        // The spinner spans two of the grid's three columns ("auto,auto,*") and is placed in a new
        // row.
        controls.AddColumnElementsToNewRow(BeSizingType.AutoSize, atEnd: true, columns: (spinner, 2));
      }

      dpaModel.ThresholdsTab.Value = controls.WithMargin(BeMargins.Create((BeMarginType.Basic, 5)));
    }
  }
}
