using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PMS105Agent;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.Nodes;
using Xunit;

namespace PMS105.Tests
{
    [Collection("agent")]
    public class StartTests
    {
        [Fact]
        public void StartMigratesANewDatabaseWhereTheSeededAdministratorLogsIn()
        {
            Assert.Equal("PMS105Agent", Program.Agent.ServiceName);
            Assert.True(File.Exists(Path.Combine(Common.agentDBFolderPath, "pms105.db")));
            Assert.True(new SQLiteUserProvider().Login("admin", "admin", out UserNode admin));
            Assert.False(new SQLiteUserProvider().Login("admin", "wrong", out _));
        }

        [Fact]
        public void ConfigsSetIsReadBackSavedLoadedAndPricesTheTariff()
        {
            string before = Configs.get();
            try
            {
                string changed = before.Replace("\"shift1Price\":20", "\"shift1Price\":33").Replace("\"total\":100", "\"total\":77");
                Assert.Equal("ok", Configs.set(changed));
                Assert.Equal(changed, Configs.get());
                Configs.Save();
                Dispenser.config = new DispenserConfig();
                Tariff.SetCustomTariffs(Dispenser.config);
                D16Screen.config = new D16ScreenConfig();
                Configs.Load(true);
                Assert.Equal(changed, Configs.get());
                Assert.All(Tariff.Tariffs.Values, day => Assert.Equal(33, day[1].Price));
            }
            finally
            {
                Configs.set(before);
                Configs.Save();
            }
        }

        [Fact]
        public void TariffChargesNothingInTheFreeMinutesThenTheFirstShiftPerStartedHourPlusTheSleepOverFine()
        {
            Assert.Equal(0, Tariff.CalcTicketCostByCard(Common.identifier(DateTime.Now.AddMinutes(-5))).cost);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ar-SA");
            try { Assert.Equal(0, Tariff.CalcTicketCostByCard(Common.identifier(DateTime.Now.AddMinutes(-5))).cost); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Tariff.SetCustomTariffs(new DispenserConfig() { shift0Price = 10, shift1Price = 20, shift2Price = 30 });
            try
            {
                // Yesterday 06:10 to midnight falls in shift 1 (06:00-13:59) and shift 2: 17.8 hours,
                // charged as 18 hours at the first shift's price, plus one night's fine.
                var cost = Tariff.CalcTicketCostByCard(Common.identifier(DateTime.Today.AddDays(-1).AddMinutes(6 * 60 + 10)));
                Assert.Equal(18 * 20 + 500, cost.cost);
                Assert.Equal(500, cost.fin);
                Assert.Equal(FIN_REASON.SleepOver, cost.finReason);

                // Tickets from the last minute of a shift (13:59, 23:59) two days ago are priced as well.
                foreach (int minute in new[] { 13 * 60 + 59, 23 * 60 + 59 })
                {
                    var late = Task.Run(() => Tariff.CalcTicketCostByCard(Common.identifier(DateTime.Today.AddDays(-2).AddMinutes(minute)), new StringBuilder(0, 1 << 20)));
                    Assert.True(late.Wait(10000));
                    Assert.Equal(500, late.Result.fin);
                }
            }
            finally
            {
                Tariff.SetCustomTariffs(Dispenser.config);
            }
        }

        [Fact]
        public void VerboseLinesAreWrittenOnlyWhenAskedForAndWrittenLinesAreBroadcast()
        {
            var heard = new List<string>();
            Action<string> ear = line => { lock (heard) heard.Add(line); };
            string folder = Path.Combine(Path.GetTempPath(), "pms105-log-" + Guid.NewGuid());
            SimpleLog.BROADCAST_LOG += ear;
            try
            {
                SimpleLog.SetLogFile(folder, logPrefix: "t_", isVerbose: false);
                SimpleLog.Log("quiet line", SimpleLog.Severity.Info, true);
                SimpleLog.Log("plain line");
                SimpleLog.SetLogFile(folder, logPrefix: "t_", isVerbose: true);
                SimpleLog.Info("loud line", true);
                string text = File.ReadAllText(Directory.GetFiles(folder, "t_*.log").Single());
                Assert.DoesNotContain("quiet line", text);
                Assert.Contains("plain line", text);
                Assert.Contains("loud line", text);
                lock (heard)
                {
                    Assert.Contains(heard, line => line.Contains("plain line"));
                    Assert.DoesNotContain(heard, line => line.Contains("quiet line"));
                }
            }
            finally
            {
                SimpleLog.BROADCAST_LOG -= ear;
                SimpleLog.SetLogFile(Common.agentLogFolderPath, logPrefix: ConfigurationManager.AppSettings["SimpleLog_Prefix"], isVerbose: true);
                Directory.Delete(folder, true);
            }
        }
    }
}
