/*
 * Reports session errors to the user through message boxes. FailedProfile turns the exception into
 * a message and hands it to the overridable OnStartProfilingFailed, which shows an exclamation box
 * titled with the product display name. MoveToStorageFailed shows an error box naming the path
 * where the snapshot was left.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class MessageBoxErrorsHandler : ISessionErrorsHandler
  {
    private const string PermissionError =
    "You have no permissions for writing into a directory that was specified to save snapshots in. Please specify another directory in Preferences";
    private const string FolderError =
      "A directory for saving sessions and snapshots does not exist. Please specify another directory in Preferences.";
    private const string FailedProfileError = "Failed to start profiling: ";

    private readonly IWindowBranding myWindowBranding;

    public MessageBoxErrorsHandler(IWindowBranding windowBranding)
    {
      myWindowBranding = windowBranding;
    }

    /// <summary>
    /// The type checks come first, so the two directory exceptions show preferences advice instead
    /// of their own text; any other exception gives "Failed to start profiling: " followed by its
    /// Message.
    /// </summary>
    private static string ExtractMessage(Exception exception)
    {
      if (exception is SessionNoWritePermissionsException) return PermissionError;
      if (exception is SessionDirectoryDoesNotExistException) return FolderError;

      return FailedProfileError + exception.Message;
    }

    public void FailedProfile(Exception exception)
    {
      OnStartProfilingFailed(ExtractMessage(exception));
    }

    protected virtual void OnStartProfilingFailed(string message)
    {
      // Pending dispatcher messages are pumped once before the modal box appears.
      JetDispatcher.PumpMessagesOnce();
      MessageBox.ShowExclamation(message, myWindowBranding.ProductDisplayName);
    }

    public void MoveToStorageFailed(string originalPath)
    {
      var message =
        "There is not enough space on the disk or not enough rights to save a snapshot. The snapshot is saved here: " +
        originalPath;
      MessageBox.ShowError(message, "Snapshot Serialization Failure");
    }
  }
}
