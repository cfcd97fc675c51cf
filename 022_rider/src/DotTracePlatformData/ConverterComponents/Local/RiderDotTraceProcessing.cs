/*
 * Builds the processing view shown while a snapshot is converted and exposes it through Data. The
 * view subscribes to the processing pipe. Each incoming message becomes a list row with an icon
 * chosen by its level and a timestamp read from a one-second counter. The progress value drives a
 * progress bar, and the finish and warning state enables a "Show snapshot" button and shows a
 * warning banner. A dynamic "Processing..." row is added under a sub-lifetime that ends when the
 * pipe's progress state reaches Terminated. Selecting a row copies its message into the details
 * pane on the right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application.UI.Icons.CommonThemedIcons;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.DataPipes.Impl;
using JetBrains.DataFlow;
using JetBrains.DotTrace.DataStructures.Processing;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.ConverterComponents.Local;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.ConverterComponents.Local
{
  [SnapshotConvertorComponent]
  public class RiderDotTraceProcessing : IBeSnapshotBuilder
  {
    public RiderDotTraceProcessing(Lifetime lifetime, IconHostBase iconHost, [NotNull] SnapshotProcessorComponent snapshotProcessorComponent)
    {
      var model = snapshotProcessorComponent.ProcessingPipe;

      var textStyleItalic = TextStyle.Default;
      textStyleItalic.FontStyle = System.Drawing.FontStyle.Italic;
      // This single label is shared by all rows; each row's selection handler overwrites its text.
      var detailsLabel = new RichText("Select message on the left to see details", textStyleItalic).GetBeRichText();

      var detailsGrid = BeControls.GetGrid(GridOrientation.COLUMN,
        (detailsLabel, BeSizingType.FILL),
        (new BeSpacer(), BeSizingType.FULL));

      var messages = new ListEvents<MessageItem>(lifetime, "MessagesViewList");
      // The sub-lifetime owns only the "Processing..." row and is terminated when processing
      // reaches Terminated, while the rest of the view lives under the outer lifetime.
      var counterLifetimeDef = lifetime.CreateSubLifetimeDefinition("CounterRow");
      model.Progress.State.Subscribe(lifetime, state =>
        {
          if (state == AsyncComputationState.Terminated)
            counterLifetimeDef.Terminate();
        });

      // Counts the seconds elapsed since construction. Both the dynamic row and new message
      // timestamps read it; for example, a message arriving after the third tick gets "00:00:03
      // ".
      var counter = 0;
      var counterMessage = new MessageItem
      {
        IsTimestampDynamic = true,
        DynamicTimestamp = new Property<string>("DynamicTimestamp", FormatSecondsToTime(counter)),
        Message = "Processing..."
      };
      // The timer runs under the outer lifetime, so it keeps counting after processing terminates
      // and later messages still get increasing timestamps.
      TimerUtil.CreateTimer(lifetime, TimeSpan.FromSeconds(1), () =>
      {
        counter++;
        counterMessage.DynamicTimestamp.Value = FormatSecondsToTime(counter);
      }).Start();

      messages.Add(counterLifetimeDef.Lifetime, counterMessage);

      model.Messages.AddRemove.Advise_Add(lifetime, args =>
      {
        var message = args.Value;
        // Info messages get no icon; an unrecognised level throws ArgumentOutOfRangeException
        // inside this handler.
        var icon = message.Level switch
        {
          ProcessingMessageLevel.Info => null,
          ProcessingMessageLevel.Warning => ourWarningIcon,
          ProcessingMessageLevel.Error => ourErrorIcon,
          _ => throw new ArgumentOutOfRangeException()
        };
        // The static timestamp is fixed from the counter at the moment the message arrives.
        var item = new MessageItem
        {
          StaticTimestamp = FormatSecondsToTime(counter),
          Icon = iconHost.Transform(icon),
          Message = message.Message
        };
        // While the counter row is alive it is the last element, so new items go just before it:
        // with 3 items plus the counter row, Count is 4 and the index is 3. After termination the
        // offset is 0 and items go at the end.
        messages.Insert(messages.Count - (counterLifetimeDef.IsTerminated ? 0 : 1), item);
      });

      var marginSize = (BeMarginType.ALL, 5);

      var messagesGrid = messages.GetBeList(lifetime, (nodeLifetime, node, properties) =>
      {
        // Only a change to selected (New true) updates the details; deselecting a row leaves the
        // last text in place.
        properties.Selected.Change.Advise_HasNew(nodeLifetime, v =>
        {
          if (v.New)
            detailsLabel.SetText(node.Message);
        });

        var score = BeControls.GetEmptyGrid(GridOrientation.ROW);
        if (node.IsTimestampDynamic)
        {
          // FlowIntoRd keeps the label bound to the Property for the row's lifetime, so each timer
          // tick updates the displayed time.
          var dynamicTimestampLabel = node.DynamicTimestamp.Value.GetBeLabel(null, false).Set(it => it.ControlId.Value = "LabelId");
          node.DynamicTimestamp.FlowIntoRd(nodeLifetime, dynamicTimestampLabel.Text);
          score.AddElement(dynamicTimestampLabel, BeSizingType.FILL, BeAlignment.MIDDLE_RIGHT);
        }
        else
          score.AddElement((node.StaticTimestamp ?? "").GetBeLabel(null, false), BeSizingType.FILL, BeAlignment.MIDDLE_RIGHT);
        // The icon cell is added only when an icon exists, so info rows and the counter row have
        // one fewer element.
        if (node.Icon != null)
          score.AddElement(node.Icon.GetBeIcon(), BeSizingType.FILL, BeAlignment.MIDDLE_RIGHT);
        score.AddElement((node.Message ?? "").GetBeLabel(null, false), BeSizingType.FULL, BeAlignment.MIDDLE_RIGHT);

        return new List<BeControl>
        {
          score.WithMargin(BeMargins.Create(marginSize))
        };
      }, new TreeConfiguration(BeTreeSelection.SINGLE, ChildOffsetSize.MINIMAL, false, BeShowBorders.None, false), "MessagesBeList");
      messagesGrid.Configuration.AutoScroll.Value = BeScrollSettings.VERTICAL_SCROLLBAR;

      var progressBar = new BeProgressBar();
      // The progress value is divided by 100, so 50 becomes 0.5 on the bar.
      model.Progress.Value.BindToRd(lifetime, progressBar.Value, (_, d) => (double)d / 100);

      var spaceControl = BeControls.GetEmptyGrid(GridOrientation.COLUMN)
        .AddElement(progressBar, BeSizingType.FILL, BeAlignment.MIDDLE_RIGHT)
        .AddElement(messagesGrid, BeSizingType.FULL, BeAlignment.MIDDLE_RIGHT);

      // 0.75 is the split proportion between the progress/messages column and the details pane.
      var splitControl = BeControls.GetSplitControl(spaceControl, detailsGrid, 0.75f);

      var warningGrid = BeControls.GetGrid(GridOrientation.ROW);

      // The button only sets ActivateDespiteWarnings, and the binding below enables it only while
      // FinishedNoErrors and HasWarnings are both true.
      var buttonShowSnapshot = BeControls.GetButton("Show snapshot", lifetime, () =>
        {
          model.ActivateDespiteWarnings.Value = true;
        });
      model.FinishedNoErrors.And(model.HasWarnings).BindToRd(lifetime, buttonShowSnapshot.Enabled);
      warningGrid.AddElement(buttonShowSnapshot, BeSizingType.FILL, BeAlignment.MIDDLE_RIGHT);

      var richText = "Due to the data collection problems, the data in the snapshot may be unreliable.".ToModelRichText().GetBeRichText();
      richText.Icon.Value = iconHost.Transform(ourWarningIcon);
      // The banner is Collapsed whenever HasWarnings is false.
      model.HasWarnings.BindToRd(lifetime, richText.Visible, (_, v) => v ? ControlVisibility.Visible : ControlVisibility.Collapsed);
      
      warningGrid.AddElement(richText, BeSizingType.FILL, BeAlignment.MIDDLE_RIGHT);

      var mainMargins = BeMargins.Create(marginSize, marginSize, marginSize, marginSize);
      var controls = new BeProcessing(warningGrid.WithMargin(mainMargins), splitControl);

      Data = controls;
    }
    public BeControl Data { get; }

    /// <summary>
    /// Uses the "c" TimeSpan format plus two trailing spaces; for example, 75 seconds gives
    /// "00:01:15  ".
    /// </summary>
    private string FormatSecondsToTime(int seconds)
    {
      return TimeSpan.FromSeconds(seconds).ToString("c") + "  ";
    }

    private static readonly IconId ourErrorIcon = CommonThemedIcons.ErrorOn.Id;
    private static readonly IconId ourWarningIcon = CommonThemedIcons.Warning.Id;
    private static readonly IconId ourInfoIcon = CommonThemedIcons.MessageInfo.Id;

    /// <summary>
    /// Dynamic rows show DynamicTimestamp and all other rows show StaticTimestamp. Icon is null for
    /// info messages and the counter row.
    /// </summary>
    private class MessageItem
    {
      public bool IsTimestampDynamic;
      public string StaticTimestamp;
      public Property<string> DynamicTimestamp;
      [CanBeNull]
      public IconModel Icon;
      public string Message;
    }
  }
}
