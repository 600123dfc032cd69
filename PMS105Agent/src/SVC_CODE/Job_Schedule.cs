/*
 * Registers FluentScheduler jobs when constructed: each time in the DailyJob_AT app setting
 * schedules DailyLicenseVerify once a day at that hour and minute, and the collected schedule is
 * logged.
 */
namespace PMS105Agent.SVC_CODE
{
  using System;
  using System.Configuration;
  using FluentScheduler;
  using PMS105CL;

  class Job_Schedule : Registry
  {
    public Job_Schedule()
      {
          string Text = "SCHEDULE: ";

          // Invoked at once with a job name that forms both the setting key and the log tag. For
          // "2:00,14:30" it adds two daily runs, and Text becomes "SCHEDULE:
          // [DailyJob_AT>2:0][DailyJob_AT>14:30]".
          new Func<string, A_JOB_FUNC, int>((jobName, jobFunc) =>
          {
            foreach (var time in AtTime.Factory(ConfigurationManager.AppSettings[jobName + "_AT"]))
            {
              Schedule(() =>
              {
                SimpleLog.Info($"Job_Schedule {jobName}_AT", true);
                jobFunc();
              }).ToRunEvery(1).Days().At(time.h, time.m);

              Text += "[" + jobName + "_AT>" + time.Text + "]";
            }

            return 0;
          })("DailyJob", DailyLicenseVerify);

            SimpleLog.Log(Text);
    }

    public static void DailyLicenseVerify()
    {
        SimpleLog.Log("Performing daily license verification.");

        if (!PMSLicense.Verify(logKey: false) && PMSLicense.IsOutDated)
        {
            // Renewal replaces the stored request with new dates before the logging Verify runs.
            PMSLicense.RenewRequest();
            PMSLicense.Verify(true);
        }
        else
        {
            SimpleLog.Log("License is active.");
        }
    }
  }
}
