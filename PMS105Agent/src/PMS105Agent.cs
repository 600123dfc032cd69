/*
 * Runs the program as a Windows service whose start-up work happens off the service thread.
 * OnStart extends PATH and arms a one-second timer. Its handler starts initialization on a pool
 * thread and subscribes to power-mode changes. Initialization runs in a fixed order with
 * half-second pauses: database migration, license check, agent user, configuration, optional
 * screen add-on, WSSessionLog and WSSession, the server connection attempt, then the job
 * scheduler. The server starts only when the license is active and its port is free, with a retry
 * each minute, and dispenser events are wired just before it starts.
 */
namespace PMS105Agent
{
  using System;
  using System.ComponentModel;
  using System.ServiceProcess;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Timers;
  using PMS105CL;
  using PMS105CL.Provider;
  using PMS105CL.Provider.Nodes;
  using global::PMS105Agent.SVC_CODE;
  using WebSocketSharp;

  public class PMS105Agent : ServiceBase
  {
    private System.Timers.Timer bootingTimer;
    private IContainer components;
    private PMSServer server = new PMSServer();

    public PMS105Agent()
    {
    Console.WriteLine("HI00.");
    // The service name comes from the assembly's product attribute; Begin, End and Restart find
    // this service by that name, and PMSLicense requires the license's product name to equal it.
    this.InitializeComponent(Program.GetAssmblyName());
    SimpleLog.Log("PMS105Agent constructed.");
  }

    protected override void OnStart(string[] args)
    {
      // Changes PATH for this process only, appending the working folder so searches through PATH,
      // such as native library loads, also look there.
      Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + Common.currentDirectory);
      SimpleLog.Log("PMS105Agent OnStart.");
      SimpleLog.Log("currentDirectory: " + Common.currentDirectory);
      // StartService only arms a timer, so OnStart returns at once.
      this.StartService();
    }

    protected override void OnStop()
    {
      SimpleLog.Log("PMS105Agent OnStop.");
      this.Server.Stop();
      WSSession.Stop();
      WSSessionLog.Stop();
    }

    public PMSServer Server => this.server;

    private void InitAgent()
    {
      SimpleLog.Log("Initiate PMS service agent.");
      // A failure at any step skips the remaining steps, is logged, and End stops the whole
      // service.
      Task.Run(() =>
      {
        try
        {
          SimpleLog.Log("Migrate DB if required.");
          this.Server.MigrateDB();
          Thread.Sleep(500);

          // Verify with logKey true is what fills the add-on list, so the HasAddOn checks below
          // and in HookDispenserEvents depend on this call coming first.
          PMSLicense.Verify(true);
          Thread.Sleep(500);

          BizObject.CurrentUser = new UserNode("agent", "<agent-password>", long.MaxValue);
          Configs.Load(true);
          Thread.Sleep(500);

          if (PMSLicense.HasAddOn(D16Screen.addOnName))
          {
            D16Screen.Start();
            Thread.Sleep(500);
          }

          WSSessionLog.Start(false);
          Thread.Sleep(500);

          // Subscribed before any retry in TryConnectServer calls Verify(false), so each later
          // license check reaches WSSessionCmds.
          PMSLicense.OnVerify += WSSessionCmds.OnLicenseVerify;
          WSSession.Start(false);
          Thread.Sleep(500);

          this.TryConnectServer();

          SimpleLog.Log("Start jobs scheduler.");
          // TryConnectServer returns at once, so the scheduler starts while the server connection
          // is still being tried.
          FluentScheduler.JobManager.Initialize(new Job_Schedule());
          Thread.Sleep(500);
        }
        catch (Exception ex)
        {
          SimpleLog.Log(ex);
          End();
        }
      });
    }

    /// <summary>
    /// An active license with a free port hooks events and starts the server. An inactive license
    /// is re-verified and retried after 60 seconds. An active license with a busy port is retried
    /// after 60 seconds without re-verifying. For example, if activation is stored during the
    /// second minute, the second retry's Verify sets the flag and that retry starts the server.
    /// </summary>
    private void TryConnectServer()
    {
      Task.Run(() =>
      {
        try
        {
          var iphelper = new PMS105CL.IpHlpApiDotnet.IPHelper();
          bool isActivated = PMSLicense.IsActivated;

          if (isActivated && iphelper.IsTcpPortAvailable(Dispenser.config.serverPort))
          {
            this.HookDispenserEvents();
            SimpleLog.Log("Start PMS105 Server.");
            this.Server.Init();
            Thread.Sleep(2000);
          }
          else if (!isActivated)
          {
            SimpleLog.Log("License is not active, will verify again after a minute.");
            PMS105CL.Timeout.Set(60 * 1000, (param) => {
              PMSLicense.Verify(false);
              this.TryConnectServer();
              return 0;
            }, null);
          }
          else {
            SimpleLog.Log("Does not start tenet server. Will try after a minute.");
            PMS105CL.Timeout.Set(60 * 1000, (param) => {
              this.TryConnectServer();
              return 0;
            }, null);
          }
        }
        catch (Exception ex)
        {
          SimpleLog.Log(ex);
          End();
        }
      });
    }

    /// <summary>
    /// Each dispenser event gets its handler only when none is attached, so a second call adds no
    /// duplicates to those events.
    /// </summary>
    private void HookDispenserEvents()
    {
      if (Dispenser.OnLoopDetected == null)
        Dispenser.OnLoopDetected += new Action<string>(WSSessionCmds.OnLoopDetected);
      if (Dispenser.OnSubscriber == null)
        Dispenser.OnSubscriber += new Action<string>(WSSessionCmds.OnSubscriber);
      if (Dispenser.OnTicketIssued == null)
        Dispenser.OnTicketIssued += new Action<string>(WSSessionCmds.OnTicketIssued);
      if (Dispenser.OnBarrierEntered == null)
        Dispenser.OnBarrierEntered += new Action<string>(WSSessionCmds.OnBarrierEntered);
      // The screen handler is attached only when the add-on is licensed; OnVerify later attaches
      // or removes it as the license state changes.
      if (PMSLicense.HasAddOn(D16Screen.addOnName) && Dispenser.OnUpdateScreen == null)
        Dispenser.OnUpdateScreen += new Action<string>(D16Screen.OnUpdateScreen);
      PMSLicense.OnVerify += new Action<bool>(this.OnVerify);
      if (Dispenser.OnTicketCollected == null)
        Dispenser.OnTicketCollected += new Action<string>(WSSessionCmds.OnTicketCollected);
      // This early return only skips the last subscription, so it acts like the null checks above.
      if (Dispenser.OnBarrierExit != null)
        return;
      Dispenser.OnBarrierExit += new Action<string>(WSSessionCmds.OnBarrierExit);
    }

    /// <summary>
    /// The add-on test uses the list from the last Verify with logKey true, since Verify(false)
    /// leaves that list unchanged; an active result calls D16Screen.Start each time.
    /// </summary>
    private void OnVerify(bool isActivated)
    {
      SimpleLog.Log(isActivated ? "License Activated" : "License Not Activated");
      if (isActivated && PMSLicense.HasAddOn(D16Screen.addOnName))
      {
        D16Screen.Start();
        if (Dispenser.OnUpdateScreen != null)
          return;
        Dispenser.OnUpdateScreen += new Action<string>(D16Screen.OnUpdateScreen);
      }
      else
      {
        if (Dispenser.OnUpdateScreen == null)
          return;
        Dispenser.OnUpdateScreen -= new Action<string>(D16Screen.OnUpdateScreen);
      }
    }

    public string Begin()
    {
      SimpleLog.Log("Let's begin the service.");
      using (ServiceController serviceController = new ServiceController(Program.Agent.ServiceName))
        serviceController.Start();
      return "Done";
    }

    /// <summary>
    /// Static so the failure handlers in the initialization tasks can call it; Stop sends the
    /// request to the service controller and returns without waiting.
    /// </summary>
    public static string End()
    {
      SimpleLog.Log("Let's end the service.");
      using (ServiceController serviceController = new ServiceController(Program.Agent.ServiceName))
        serviceController.Stop();
      return "Done";
    }

    /// <summary>
    /// Start is issued once Stop has brought the service to the stopped state.
    /// </summary>
    internal string Restart()
    {
      SimpleLog.Log("Let's restart the service.");
      using (ServiceController serviceController = new ServiceController(Program.Agent.ServiceName))
      {
        serviceController.Stop();
        // This method is called from Program's unhandled-exception handler; with no timeout,
        // WaitForStatus blocks until the service reports Stopped.
        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
        serviceController.Start();
      }
      return "Done";
    }

    internal string Refresh()
    {
      SimpleLog.Log("PMS105Agent Refresh.");
      return "Done";
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
      SimpleLog.Log(string.Format("Take care of this: a power event ({0}) has been catched.", powerStatus));
      switch (powerStatus)
      {
        case PowerBroadcastStatus.Suspend:
          break;
        case PowerBroadcastStatus.ResumeSuspend:
          break;
      }
      // Both listed cases fall through to this return, so every power event is only logged.
      return true;
    }

    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
      SimpleLog.Log(string.Format("Take care of this: the power mode has changed into ({0}).", e.Mode));
      if (e.Mode != Microsoft.Win32.PowerModes.Resume)
        return;
      this.RestartServiceProcesses();
    }

    private void RestartServiceProcesses() => SimpleLog.Log("I need your help: Create a logic to resume background tasks.");

    private void StartService()
    {
      SimpleLog.Log("Let's start the PMS service.");
      this.bootingTimer = new System.Timers.Timer(1000.0);
      this.bootingTimer.Elapsed += (source, e) =>
      {
        // System.Timers.Timer repeats by default, so it is stopped first; otherwise InitAgent
        // would run again every second.
        this.bootingTimer.Stop();
        this.bootingTimer.Close();
        this.bootingTimer = null;
        this.InitAgent();
        Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(this.OnPowerModeChanged);
      };
      this.bootingTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent(string name)
    {
      this.components = new Container();
      this.ServiceName = name;
    }
  }
}
