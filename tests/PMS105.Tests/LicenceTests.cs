using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FluentScheduler;
using PMS105Agent;
using PMS105Agent.SVC_CODE;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.Nodes;
using Xunit;

namespace PMS105.Tests
{
    /// <summary>
    /// The licence as the agent joins it. Only licences that must be refused are used here.
    /// </summary>
    [Collection("agent")]
    public class LicenceTests
    {
        static readonly Type jobSchedule = typeof(Program).Assembly.GetType("PMS105Agent.SVC_CODE.Job_Schedule");

        static List<string> Logged(Action act)
        {
            var lines = new List<string>();
            Action<string> take = l => { lock (lines) lines.Add(l); };
            SimpleLog.BROADCAST_LOG += take;
            try { act(); }
            finally { SimpleLog.BROADCAST_LOG -= take; }
            lock (lines) return lines.ToList();
        }

        static bool LogsRequest(List<string> log, string request) =>
            log.Any(l => l.EndsWith("License is not active. Request Statment: " + request));

        [Fact]
        public void RequestIsBuiltFromThisMachineStoredReusedAndRenewed()
        {
            ActivationNode request = PMSLicense.LicenseFactory;
            Assert.Equal(Program.Agent.ServiceName, request.productName);
            Assert.Equal(MachineInfo.GetDriveCVolumeNumber(), request.c);
            Assert.Equal(MachineInfo.GetProcessorID(), request.cpu);
            Assert.Equal(MachineInfo.GetBiosSerialNumber(), request.bios);
            Assert.Equal("wait", request.auth);
            Assert.Equal(request.LicenseRequest, new SQLiteUserProvider().GetLicenseRequest(request.productIdentity));
            Assert.Equal(request.LicenseRequest, PMSLicense.LicenseFactory.LicenseRequest);

            PMSLicense.RenewRequest();
            ActivationNode renewed = PMSLicense.LicenseFactory;
            Assert.NotEqual(request.LicenseRequest, renewed.LicenseRequest);
            Assert.Equal(request.cpu + request.c + request.bios, renewed.cpu + renewed.c + renewed.bios);
            Assert.Equal(renewed.LicenseRequest, new SQLiteUserProvider().GetLicenseRequest(request.productIdentity));
        }

        [Fact]
        public void LicenseAnswersTheStoredLicenceAndTheRequestAndActivateStoresOne()
        {
            PMSLicense.RenewRequest();
            string request = PMSLicense.LicenseFactory.LicenseRequest;
            using (var client = PmsClient.LoggedIn())
            {
                // No licence stored for the new request: App.config's License (empty) is answered.
                Assert.Equal("license::" + request, client.Send("license").response);
                Assert.Equal("ok", client.Send("activate " + request).response);
                Assert.Equal($"license:{request}:{request}", client.Send("license").response);
                Assert.Equal(request, PMSLicense.LicenseApproved);
            }
        }

        [Fact]
        public void VerifyRefusesEveryLicenceNotApprovedForThisRequestAndLogsTheRequest()
        {
            string request = PMSLicense.LicenseFactory.LicenseRequest;
            Func<Action<ActivationNode>, string> changed = change =>
            {
                var n = new ActivationNode(request) { addOns = D16Screen.addOnName, auth = new string('0', 64) };
                change(n);
                return n.LicenseRequest;
            };
            var refused = new[]
            {
                request,                                    // "wait"
                changed(n => n.cpu += "0"),                 // another machine
                changed(n => n.productName = "PMS105Other"), // another product
                changed(n => n.licenseEndDate = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds()),
                changed(n => { }),                          // a wrong auth
                "",
                "not-a-licence",
            };
            // Joined as InitAgent joins it: each result goes to the logged-in clients.
            var tell = (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>),
                typeof(Program).Assembly.GetType("PMS105Agent.SVC_CODE.WSSessionCmds").GetMethod("OnLicenseVerify"));
            PMSLicense.OnVerify += tell;
            try
            {
                using (var client = PmsClient.LoggedIn())
                {
                    foreach (string licence in refused)
                    {
                        // `activate` takes one word, so the empty licence is stored as it stores one.
                        if (licence == "")
                            PMSLicense.LicenseApproved = licence;
                        else
                            Assert.Equal("ok", client.Send("activate " + licence).response);
                        client.Post("verify");
                        Assert.Equal("False", client.Event("verify")?.response);
                        Assert.False(PMSLicense.IsActivated);
                    }
                }
            }
            finally
            {
                PMSLicense.OnVerify -= tell;
            }

            // The licence with a wrong auth carries the screen add-on: it is not read.
            PMSLicense.LicenseApproved = refused[4];
            Assert.True(LogsRequest(Logged(() => Assert.False(PMSLicense.Verify(true))), request));
            Assert.False(PMSLicense.HasAddOn(D16Screen.addOnName));
        }

        [Fact]
        public void DailyJobIsScheduledAtTheSettingTimesAndABadTimeKeepsItsDefault()
        {
            var log = Logged(() => Activator.CreateInstance(jobSchedule, true));
            Assert.Contains(log, l => l.EndsWith("SCHEDULE: [DailyJob_AT>5:30]"));

            var times = AtTime.Factory("05:30,17:00;7:05 x:y|9\t23:59").Select(t => t.Text);
            Assert.Equal(new[] { "5:30", "17:0", "7:5", "5:30", "9:30", "23:59" }, times);
            Assert.Empty(AtTime.Factory(""));
        }

        [Fact]
        public void SchedulerRunsADailyJobAtItsTimeAndATimePassedTodayNotBeforeTomorrow()
        {
            // At takes whole minutes: the job due next is the one at the next minute.
            DateTime now = DateTime.Now;
            DateTime due = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + 1);
            var ran = new ManualResetEventSlim();
            var passed = new ManualResetEventSlim();
            var registry = new Registry();
            registry.Schedule(() => ran.Set()).ToRunEvery(1).Days().At(due.Hour, due.Minute);
            registry.Schedule(() => passed.Set()).ToRunEvery(1).Days().At(now.Hour, now.Minute);
            JobManager.Initialize(registry);

            Assert.True(ran.Wait(due - DateTime.Now + TimeSpan.FromSeconds(3)));
            Assert.True(DateTime.Now >= due);
            Assert.False(passed.IsSet);
        }

        [Fact]
        public void DailyLicenseVerifyRenewsAnOutOfDateRequestAndLogsTheNewOne()
        {
            // A request stored before its end date passed (auth "wait", as Factory writes it).
            var old = PMSLicense.LicenseFactory;
            old.licenseEndDate = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
            new SQLiteUserProvider().SetLicenseRequest(old.productIdentity, old.LicenseRequest);

            var log = Logged(() => AgentFixture.Call(jobSchedule, null, "DailyLicenseVerify"));
            ActivationNode renewed = PMSLicense.LicenseFactory;
            Assert.False(renewed.IsOutDated);
            Assert.Equal(old.cpu, renewed.cpu);
            Assert.True(LogsRequest(log, renewed.LicenseRequest));

            // Not out of date: the request is kept.
            AgentFixture.Call(jobSchedule, null, "DailyLicenseVerify");
            Assert.Equal(renewed.LicenseRequest, PMSLicense.LicenseFactory.LicenseRequest);
        }

        [Fact]
        public void MachineInfoAnswersFromThisMachineTheSameOnEveryCall()
        {
            Func<string[]> read = () => new[] { MachineInfo.GetProcessorID(), MachineInfo.GetProcessorStatment(),
                MachineInfo.GetBiosSerialNumber(), MachineInfo.GetDriveCVolumeNumber() };
            string[] first = read();
            Assert.All(first, v => Assert.NotEqual("", v));
            Assert.Contains(first[0], first[1]);
            Assert.Equal(first, read());
            MachineInfo.GetDomainNameOfComputer(Environment.MachineName);
            MachineInfo.GetDomainUser("WORKGROUP");
        }
    }
}
