/*
 * Starts the process as a Windows service. Main sets up SimpleLog with the agent log folder and
 * the SimpleLog_Prefix setting and installs a process-wide handler for unhandled exceptions. It
 * then passes one PMS105Agent to ServiceBase.Run, which blocks until the service stops. The
 * handler logs the exception, adds a line naming its kind, and asks the service controller to
 * restart the agent.
 */
namespace PMS105Agent
{
  using System;
  using System.Configuration;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.ServiceProcess;
  using PMS105CL;
  using PMS105CL.Provider;

  public static class Program
  {
#pragma warning disable CS0169
    private static ServiceBase[] ServicesToRun;

    /// <summary>
    /// Valid only after Main assigns ServicesToRun; before that it throws NullReferenceException.
    /// </summary>
    public static PMS105Agent Agent => (PMS105Agent) ServicesToRun[0];

    private static void Main()
    {
      Console.WriteLine("HI WMG.");
        string folderPath = Common.agentLogFolderPath;
        Console.WriteLine(folderPath);
        string prefix = ConfigurationManager.AppSettings["SimpleLog_Prefix"];
        SimpleLog.SetLogFile(
          folderPath,
          logPrefix: prefix,
          isVerbose: true
        );
      SimpleLog.Log("Main start.");
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Agent_UnhandledException);
      ServicesToRun = new PMS105Agent[1]{ new PMS105Agent() };
      ServiceBase.Run(ServicesToRun);
      SimpleLog.Log("Main end.");
    }

    private static void Agent_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (e != null && e.ExceptionObject != null)
        SimpleLog.Log((Exception) e.ExceptionObject);
      if (e?.ExceptionObject is Exception exceptionObject)
      {
        if (exceptionObject is System.Net.Sockets.SocketException)
        {
          SimpleLog.Log("System.Net.Sockets.SocketException.");
        }
        else if (exceptionObject is System.Threading.ThreadAbortException)
        {
          SimpleLog.Log("System is shutting down or entering sleep mode. Thread aborted.");
        }
        else if (exceptionObject is System.Runtime.InteropServices.COMException comException && comException.ErrorCode == -2147024775)
        {
          SimpleLog.Log("System sleep detected - COM failure.");
        }
        else
        {
          SimpleLog.Log("Unhandled exception: " + exceptionObject.GetType().Name + " - " + exceptionObject.Message);
        }
        // Only the log differs here; the restart below happens either way.
        if (Program.IsSystemResuming())
        {
          SimpleLog.Log("System waking up, restarting Agent...");
        }
        Program.Agent.Restart();
      }
    }
    private static bool IsSystemResuming()
    {
      // TickCount counts milliseconds since system start, so this is true during the first 60
      // seconds after boot.
      return Environment.TickCount < 60000;
    }

    public static string GetAssmblyGuid() => typeof (PMSLicense).Assembly.GetCustomAttribute<GuidAttribute>().Value;

    public static string GetAssmblyName() => typeof (PMSLicense).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
  }
}
