/*
 * Holds the service's activation state in static fields. Factory returns the stored license
 * request. When none exists or renewal is asked, it first builds one from machine values and a
 * 100-year window and stores it. Verify compares that request with the approved license, read from
 * the store or else from the License app setting. It then sets the activation flag and passes the
 * result to OnVerify subscribers. Add-on names come only from a Verify with logKey true on an
 * active license.
 */
namespace PMS105Agent
{
  using System;
  using System.Configuration;
  using PMS105CL;
  using PMS105CL.Provider.Nodes;
  using PMS105CL.Provider;
  using WebSocketSharp;

  public class PMSLicense
  {
    private static string guid = "aa47be23-9c01-4dd4-b289-d8be43cb5443";
    private static bool isActivated = false;
    /// <summary>
    /// Stays empty until such a Verify succeeds, so HasAddOn returns false for any non-empty name
    /// until then.
    /// </summary>
    private static string addOns = "";

    public static Action<bool> OnVerify;

    public static bool IsActivated => PMSLicense.isActivated;

    public static bool IsOutDated => Factory().IsOutDated;

    public static ActivationNode LicenseFactory => Factory(false);

    internal static ActivationNode Factory(bool renew = false)
    {
      string licenseRequest = new SQLiteUserProvider().GetLicenseRequest(PMSLicense.guid);

      var licenseNode = new ActivationNode();
      // With renew true, an existing request is replaced; the dates are Unix seconds, now and now
      // plus 100 years.
      if (licenseRequest.IsNullOrEmpty() || renew)
      {
        licenseNode.productOwner = "Sample Owner";
        licenseNode.ownerCompany = "Sample Company";
        licenseNode.productName = Program.Agent.ServiceName;
        licenseNode.productIdentity = PMSLicense.guid;
        licenseNode.productVersion = "1.0.0";
        licenseNode.customerName = "Sample Customer";
        licenseNode.licenseNoOfYears = 100;
        licenseNode.licenseStartDate = DateTimeOffset.Now.ToUnixTimeSeconds();
        licenseNode.licenseEndDate = DateTimeOffset.Now.AddYears(100).ToUnixTimeSeconds();
        licenseNode.addOns = "None";
        licenseNode.c = MachineInfo.GetDriveCVolumeNumber();
        licenseNode.cpu = MachineInfo.GetProcessorID();
        licenseNode.bios = MachineInfo.GetBiosSerialNumber();
        licenseNode.auth = "wait";

        new SQLiteUserProvider().SetLicenseRequest(PMSLicense.guid, licenseNode.LicenseRequest);
  }
      else
        licenseNode.Serialize(licenseRequest);

      return licenseNode;
    }

    public static string LicenseApproved
    {
      get
      {
        string license = new SQLiteUserProvider().GetLicense(PMSLicense.guid);
        if (license.IsNullOrEmpty())
        {
          // Rereads appSettings from the config file, so a License value edited while the service
          // runs is seen.
          ConfigurationManager.RefreshSection("appSettings");
          license = ConfigurationManager.AppSettings["License"];
        }
        return license;
      }
      set => new SQLiteUserProvider().SetLicense(PMSLicense.guid, value);
    }

    public static bool Verify(bool logKey = false)
    {
      var src = PMSLicense.Factory();
      var approved = new ActivationNode(LicenseApproved);
      // Both conditions must hold: the approved license matches the stored request, and the
      // request names the running service.
      PMSLicense.isActivated = approved.IsApprovedWith(src) && src.productName == Program.Agent.ServiceName;
      if (logKey)
      {
        if (!PMSLicense.isActivated)
          SimpleLog.Log("License is not active. Request Statment: " + src.LicenseRequest);
        else
        {
          SimpleLog.Log("License is active.");
          PMSLicense.addOns = approved.addOns;
        }
      }
      // Read once into a local so the null test and the call use the same subscriber list.
      Action<bool> onVerify = PMSLicense.OnVerify;
      if (onVerify != null)
        onVerify(PMSLicense.isActivated);
      return PMSLicense.isActivated;
    }

    public static void RenewRequest() => PMSLicense.Factory(true);

    public static bool HasAddOn(string addOn)
    {
      SimpleLog.Log(PMSLicense.addOns + " contians " + addOn);
      // An ordinal substring test over the whole add-on string.
      return PMSLicense.addOns.Contains(addOn);
    }
  }
}
