/*
 * Reports launcher failures and yes/no questions to the user, either as Win32 message boxes when
 * the process is interactive with no console, or as text on standard output otherwise. The error
 * entry points build the text from the product name, a separator and rendered exception text, then
 * hand it to ShowError, which picks the channel. Console output goes through EnsureConsole, which
 * classifies the standard handles once and caches the result in fields shared by the write helpers
 * and the key-wait loop. Methods that take an exception also return an HRESULT that always signals
 * failure.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Launcher.Msil.BorrowFromShell;
using JetBrains.Util;

namespace JetBrains.Launcher.Msil
{
  internal class Message
  {
    private const string MESSAGE_CAPTION_SUFFIX = @"Loading";

    /// <summary>
    /// ConsoleWriteLine ends lines with this only on a real console; redirected, .NET and unusable
    /// outputs get FILE_NEWLINE.
    /// </summary>
    private readonly string CONSOLE_NEWLINE = "\n";
    private readonly string FILE_NEWLINE    = "\r\n";
    
    #region Console

    /// <summary>
    /// Raw standard handles, null until EnsureConsole fills them in.
    /// </summary>
    private unsafe void* m_hInput = null;
    private unsafe void* m_hOutput = null;

    private StdHandleType m_InputHandleType;
    private StdHandleType m_OutputHandleType;

    /// <summary>
    /// NotInitialized makes EnsureConsole detect the handle; None means no usable handle, so
    /// ConsoleWrite drops the text.
    /// </summary>
    private enum StdHandleType
    {
      NotInitialized,
      None,
      WinntConsole,
      WinntRedirectedToFile,
      Netfx,
    }

    /// <summary>
    /// Waits for any non-meta key.
    /// </summary>
    /// <param name="timeout"> Wait timeout.</param>
    /// <param name="sPrompt">Optional prompt</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public unsafe void ConsoleWaitForAnyKey(TimeSpan timeout, string? sPrompt = null)
    {
      // The wait happens only when both input and output are a real console; otherwise the method
      // returns at once.
      if (!_env.IsInteractive())
        return;

      EnsureConsole();
      
      if (m_InputHandleType != StdHandleType.WinntConsole || m_OutputHandleType != StdHandleType.WinntConsole)
        return;

      if (!string.IsNullOrWhiteSpace(sPrompt))
        ConsoleWrite(sPrompt);

      // Discards keystrokes typed earlier so they cannot end the wait immediately.
      Kernel32Dll.FlushConsoleInputBuffer(m_hInput);

      var sw = System.Diagnostics.Stopwatch.StartNew();
      while (true)
      {
        // TimeSpan.MaxValue means wait forever; otherwise each wait gets the remaining time, e.g.
        // a 5 s timeout with 2 s elapsed waits 3000 ms.
        if (timeout < TimeSpan.MaxValue && sw.Elapsed >= timeout)
          return;

        var dwWaitResult = Kernel32Dll.WaitForSingleObject(m_hInput,
                                       timeout < TimeSpan.MaxValue
                                         ? (uint)(timeout - sw.Elapsed).TotalMilliseconds
                                         : WinDef.INFINITE);
        // A timeout or a failed wait ends the method without a key.
        if (dwWaitResult != WinDef.WAIT_OBJECT_0)
          return;

        // The loop drains queued input records one at a time; records that are not key events are
        // read and discarded, and when the queue is empty the outer loop waits again.
        var irInBuf = stackalloc byte[256];
        uint cNumRead;
        do
        {
          // Peeking first avoids blocking in ReadConsoleInputW when the handle was signalled but
          // the queue is empty.
          if(Kernel32Dll.PeekConsoleInputW(m_hInput, irInBuf, 1, &cNumRead) == WinDef.FALSE)
            return;
          if(cNumRead > 0)
          {
            if (Kernel32Dll.ReadConsoleInputW(m_hInput, irInBuf, 1, &cNumRead) == WinDef.FALSE)
            return;

            const byte KEY_EVENT = 0x0001;
            if (*(ushort*)irInBuf == KEY_EVENT && *((int*)(irInBuf + 2)) != 0)
              return;
          }
        }while(cNumRead > 0);
      }
    }
    #endregion

    #region Messages

    public static string CompanyAndProductName => @"JetBrains Launcher";

    private string CannotRunTheProductMessage => _env.CompanyAndProductName + @" could not run.";

    /// <summary>
    /// Message boxes get real line breaks; console output gets a space so each message stays on one
    /// line.
    /// </summary>
    public string EmptyLineSeparator => IsDoingMessageBoxes ? Environment.NewLine + Environment.NewLine : @" ";

    public bool IsDoingMessageBoxes => _env.IsNoConsole() && _env.IsInteractive();

    public string LineSeparator => IsDoingMessageBoxes ? Environment.NewLine : @" ";

    /// <summary>
    /// Outside message-box mode this answers No without asking, and MB_DEFBUTTON2 makes No the
    /// default button in the box too.
    /// </summary>
    public unsafe bool AskYesNoQuestion(string szMessage, string szCaptionSuffix)
    {
      // GUI apps are always can interact with NO CONSOLE case
      if (_env.IsInteractive() && _env.IsNoConsole())
      {
        var szCaption = _env.CompanyAndProductName + @" – " + szCaptionSuffix;
        var uResult = User32Dll.MessageBoxW( _env.TryGetSplashHwnd(), szMessage, szCaption, User32Dll.MB_YESNO | User32Dll.MB_ICONWARNING | User32Dll.MB_DEFBUTTON2);
        return uResult == User32Dll.IDYES;
      }
      return false;
    }

    #region CannotRunTheProduct methods

    /// <summary>
    /// Each overload puts the fixed "could not run" sentence before the caller's text.
    /// </summary>
    public void CannotRunTheProduct(string sFailureMessageShort, string sFailureMessageLong)
    {
      ShowError($@"{CannotRunTheProductMessage}{EmptyLineSeparator}{sFailureMessageShort}", MESSAGE_CAPTION_SUFFIX, sFailureMessageLong);
    }

    public void CannotRunTheProduct(string text)
    {
      ShowError($@"{CannotRunTheProductMessage}{EmptyLineSeparator}{text}", MESSAGE_CAPTION_SUFFIX, null);
    }

    /// <summary>
    /// Returns the exception's HRESULT, or E_FAIL, for use as an exit or error code.
    /// </summary>
    public uint CannotRunTheProduct(Exception ex)
    {
      var exText = ExceptionRenderer.RenderException(ex);
      ShowError($@"{CannotRunTheProductMessage}{EmptyLineSeparator}{exText.Message}", MESSAGE_CAPTION_SUFFIX, exText.FullText);
      return TryGetHResultFromException(ex);
    }

    public uint CannotRunTheProduct(Exception ex, string comment)
    {
      var exText = ExceptionRenderer.RenderException(ex);
      ShowError($@"{CannotRunTheProductMessage}{LineSeparator}{comment}{EmptyLineSeparator}{exText.Message}", MESSAGE_CAPTION_SUFFIX, exText.FullText);
      return TryGetHResultFromException(ex);
    }

    #endregion
    #region ShowError methods
    public unsafe void ShowError(string sMessage, string sCaptionSuffix = MESSAGE_CAPTION_SUFFIX, string sDetails = null)
    {
      // A null suffix falls back to the default caption suffix.
      var szCaption = _env.CompanyAndProductName + @" – " + (sCaptionSuffix ?? MESSAGE_CAPTION_SUFFIX);

      if (IsDoingMessageBoxes)
      {
        if (string.IsNullOrEmpty(sDetails))
        {
          User32Dll.MessageBoxW( _env.TryGetSplashHwnd(), sMessage, szCaption, User32Dll.MB_OK | User32Dll.MB_ICONSTOP);
          return;
        }

        var szQuestion = @"Show detailed information for technical support?";
        // Details appear in a second box only if the user picks OK; Cancel is the default button.
        if ( User32Dll.MessageBoxW( _env.TryGetSplashHwnd(), sMessage + EmptyLineSeparator + szQuestion, szCaption, User32Dll.MB_OKCANCEL | User32Dll.MB_ICONSTOP | User32Dll.MB_DEFBUTTON2) == User32Dll.IDOK)
        {
          var szTitle = szCaption + @" – Technical Data";
          var szNote = @"Technical data follows.";
          var szHint = @"Hint: Ctrl+C copies the text of system message boxes to Clipboard.";
          var szSep = LineSeparator + @"________________________________________________________________";

          // This box is shown with a null owner rather than the splash window.
          User32Dll.MessageBoxW( null, sMessage + EmptyLineSeparator + szNote + LineSeparator + szHint + szSep + EmptyLineSeparator + sDetails, szTitle, User32Dll.MB_OK | User32Dll.MB_ICONSTOP);
        }
        return;
      }

      // console mode
      if (!string.IsNullOrEmpty(sDetails))
      {
        ConsoleWriteLine("");
        ConsoleWriteLine(sDetails);
        ConsoleWriteLine("");
      }
      ConsoleWrite("Error: ");
      ConsoleWriteLine(sMessage);
    }

    public void ShowError(uint hr, string sMessage, string sCaptionSuffix = MESSAGE_CAPTION_SUFFIX)
    {
      // Only failing codes get the system text appended, e.g. 0x80004005 adds its message plus
      // "(80004005h)"; success codes leave the message unchanged.
      if (Constants.FAILED(hr))
      {
        var exText = ExceptionRenderer.RenderException(Marshal.GetExceptionForHR((int)hr));
        var sError = exText.Message;
        if(string.IsNullOrEmpty(sError))
          sError = "Unknown error.";

        sMessage = $@"{sMessage}{LineSeparator}{sError} ({hr:X8}h)";
      }

      ShowError(sMessage, sCaptionSuffix);
    }

    public uint ShowError(Exception ex, string sMessage, string sCaptionSuffix = MESSAGE_CAPTION_SUFFIX)
    {
      var exText = ExceptionRenderer.RenderException(ex);
      ShowError(sMessage + LineSeparator + exText.Message, sCaptionSuffix, exText.FullText);
      return TryGetHResultFromException(ex);
    }

    /// <summary>
    /// Reads HResult through GetObjectData serialization; a null exception, any thrown error, or a
    /// non-failing value all yield E_FAIL, e.g. an HResult of 0 returns E_FAIL.
    /// </summary>
    public static uint TryGetHResultFromException(Exception? ex)
    {
      uint type;
      try
      {
        if (ex != null)
        {
          var si = new System.Runtime.Serialization.SerializationInfo(ex.GetType(),
                             new System.Runtime.Serialization.FormatterConverter());

          ex.GetObjectData(si, new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Persistence));
          type = (uint)si.GetInt32("HResult");
        }
        else
          type = Constants.E_FAIL;
      }
      catch
      {
        type = Constants.E_FAIL;
      }

      return Constants.FAILED(type) ? type : Constants.E_FAIL;
    }
    #endregion
    #endregion
    #region Private Methods
    /// <summary>
    /// Output classified as None writes nothing.
    /// </summary>
    private void ConsoleWrite(string szMessage)
    {
      EnsureConsole();

      if (m_OutputHandleType == StdHandleType.WinntConsole)
      {
        Kernel32WriteConsoleW(szMessage);
        return;
      }

      if (m_OutputHandleType == StdHandleType.WinntRedirectedToFile)
      {
        Kernel32WriteFile(szMessage);
        return;
      }

      if (m_OutputHandleType == StdHandleType.Netfx)
        global::System.Console.Write(szMessage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private unsafe void Kernel32WriteConsoleW(string szMessage)
    {
      uint cWritten;
      // WriteConsoleW takes a count of characters, while Kernel32WriteFile passes bytes (Length
      // times 2), so redirected output is raw UTF-16.
      fixed (void* pvStr = szMessage)
        Kernel32Dll.WriteConsoleW(m_hOutput, pvStr, (uint)szMessage.Length, &cWritten, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private unsafe void Kernel32WriteFile(string szMessage)
    {
      uint cWritten;
      fixed (void* pvStr = szMessage)
        Kernel32Dll.WriteFile(m_hOutput, pvStr, (uint)(szMessage.Length * sizeof(char)), &cWritten, null);
    }

    private void ConsoleWriteLine(string szMessage)
    {
      ConsoleWrite(szMessage);
      // The newline is chosen after the text is written, using the type EnsureConsole cached.
      ConsoleWrite(m_OutputHandleType == StdHandleType.WinntConsole ? CONSOLE_NEWLINE : FILE_NEWLINE);
    }

    private unsafe void EnsureConsole()
    {
      // Detection runs once per handle; after it the type is never NotInitialized again.
      if (m_OutputHandleType == StdHandleType.NotInitialized)
      {
        if (_env.IsRunningUnderWindows)
        {
          m_hOutput = Kernel32Dll.GetStdHandle(WinBase.STD_OUTPUT_HANDLE);
          if (m_hOutput == null || (nint)m_hOutput == (nint)WinDef.INVALID_HANDLE_VALUE)
            m_OutputHandleType = StdHandleType.None;
          else
          {
            uint dwMode;
            // GetConsoleMode succeeds only on a console handle, so failure is taken to mean output
            // redirected to a file or pipe.
            if (0 != Kernel32Dll.GetConsoleMode(m_hOutput, &dwMode))
            {
              m_OutputHandleType = StdHandleType.WinntConsole;
            }
            else
            {
              m_OutputHandleType = StdHandleType.WinntRedirectedToFile;
              
              // Write Unicode BOM mark
              uint cWrittenMaybe;
              // The byte-order mark is written once, at detection, so readers of the redirected
              // output can recognise UTF-16LE.
              ushort ZeroWidthNobreakSpace = 0xFEFF;
              Kernel32Dll.WriteFile(m_hOutput, &ZeroWidthNobreakSpace, sizeof(char), &cWrittenMaybe, null);
            }
          }
        }
        else
          m_OutputHandleType = StdHandleType.Netfx;
      }

      if (m_InputHandleType == StdHandleType.NotInitialized)
      {
        if (_env.IsRunningUnderWindows)
        {
          m_hInput = Kernel32Dll.GetStdHandle(WinBase.STD_INPUT_HANDLE);
          if (m_hInput == null || (nint)m_hInput == (nint)WinDef.INVALID_HANDLE_VALUE)
            m_InputHandleType = StdHandleType.None;
          else
          {
            uint mode;
            if (0 != Kernel32Dll.GetConsoleMode(m_hInput, &mode))
              m_InputHandleType = StdHandleType.WinntConsole;
            else
            {
              m_InputHandleType = StdHandleType.WinntRedirectedToFile;
            }
          }
        }
        else
          m_InputHandleType = StdHandleType.Netfx;
      }
    }
    #endregion

    /// <summary>
    /// Supplies the interactivity and no-console flags, the product name and the splash window used
    /// as message-box owner.
    /// </summary>
    private readonly CEnvironment _env;

    public unsafe Message(CEnvironment env)
    {
      _env = env;
    }
  }
}
