/*
 * Starts the external WinForms designer from a protocol port and optional debug flags given on the
 * command line. It makes a temporary cache directory, creates a separate AppDomain that uses it,
 * and runs WinFormsDesignerEndPoint.Start inside that domain. When Start returns, it unloads the
 * domain and then deletes the directory, printing each failure and continuing. It exits with 1 on
 * bad arguments or a failed endpoint cast, otherwise with 0.
 */
using System;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  public static class EntryPoint
  {
    [STAThread]
    public static int Main()
    {
      JetThreadApartment.STAThread();

      var args = Environment.GetCommandLineArgs();
      // args[0] is the executable path, so one or two user arguments are accepted.
      if (args.Length < 2 || args.Length > 3)
      {
        Console.WriteLine($"wrong args count");
        return 1;
      }

      var protocolPort = args[1];
      var debugFlags = string.Empty;
      if (args.Length > 2)
        debugFlags = args[2];

      var tempDirectory = FileSystemDefinition.CreateTemporaryDirectory(CompanySpecificFolderLocations.TempFolder, "WinFormsDesigner");

      var currentSetup = AppDomain.CurrentDomain.SetupInformation;
      currentSetup.CachePath = tempDirectory.FullPath;
      currentSetup.ApplicationName = "Rider external WinForm designer";

      var domain = AppDomain.CreateDomain("WINFORMS DESIGNER", null, currentSetup);

      // The endpoint is created inside the new domain and unwrapped so it can be called from here.
      var initializerObject = domain.CreateInstanceAndUnwrap(typeof(WinFormsDesignerEndPoint).Assembly.FullName, typeof(WinFormsDesignerEndPoint).FullName) as WinFormsDesignerEndPoint;
      if (initializerObject == null)
        return 1;

      try
      {
        initializerObject.Start(protocolPort, debugFlags);
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
      }

      try
      {
        AppDomain.Unload(domain);
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
      }

      try
      {
        tempDirectory.Delete();
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
      }

      return 0;
    }

  }
}
