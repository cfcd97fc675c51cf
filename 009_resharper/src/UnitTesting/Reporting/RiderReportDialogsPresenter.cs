/*
 * Shows coverage report prompts through the frontend. Yes/no questions appear as synchronous
 * message boxes, errors appear as notifications, and export paths come from a save-file dialog.
 * Every message uses the same title.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.Rider.Model.Notifications;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.Reporting
{
  [SnapshotPresentationComponent]
  internal class RiderReportDialogsPresenter : IReportDialogsPresenter
  {
    private const string MessageTitle = "Unit Tests Coverage";
    private readonly NotificationsModel myModel;
    private readonly ICommonFileDialogs myCommonFileDialogs;
    /// <summary>
    /// Both timeouts are TimeSpan.MaxValue, so a message box call waits for the user's answer
    /// instead of timing out.
    /// </summary>
    private readonly JetBrains.Rd.Tasks.RpcTimeouts myEndlessTimeout = new JetBrains.Rd.Tasks.RpcTimeouts(TimeSpan.MaxValue, TimeSpan.MaxValue);

    public RiderReportDialogsPresenter(NotificationsModel model, ICommonFileDialogs commonFileDialogs)
    {
      myModel = model ?? throw new ArgumentNullException(nameof(model));
      myCommonFileDialogs = commonFileDialogs ?? throw new ArgumentNullException(nameof(commonFileDialogs));
    }

    public bool ShowYesNoDialog(string message)
    {
      var messageBoxModel = new MessageBoxModel(message, MessageTitle, MessageBoxType.YesNo);
      // This call blocks until the frontend returns the response.
      var messageBoxResponse = myModel.MessageBox.Sync(messageBoxModel, myEndlessTimeout);
      // Any response other than Yes yields false.
      return messageBoxResponse == MessageBoxResponse.Yes;
    }


    public void ShowErrorDialog(string errorMessage)
    {
      var notificationModel = new NotificationModel(MessageTitle, errorMessage, true, RdNotificationEntryType.ERROR, new List<NotificationHyperlink>());
      myModel.Notification(notificationModel);
    }

    public string ShowExportDialog(string presentName, string initFilename, string initDirectory, string defaultExtension)
    {
      // The save dialog's filter offers only defaultExtension, labelled with presentName.
      var fileTypes = ChooseFileType.Add(defaultExtension, presentName);
      var selectedFile = myCommonFileDialogs.BrowseForSaveFile("Unit Tests Coverage", fileTypes: fileTypes, initialDirectory: FileSystemPath.Parse(initDirectory), fileName: initFilename);
      // Returns null when the dialog returns no file.
      return selectedFile?.FullPath;
    }
  }
}
