using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PMS105Agent;
using PMS105Agent.SVC_CODE;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;
using WebSocketSharp;
using Xunit;

namespace PMS105.Tests
{
    /// <summary>
    /// The cashier desk over /pms and the log channel /pmslog, as a cashier client uses them.
    /// </summary>
    [Collection("agent")]
    public class CashierTests
    {
        static readonly Type Cmds = typeof(WSSession).Assembly.GetType("PMS105Agent.SVC_CODE.WSSessionCmds");

        /// <summary>A visitor ticket that entered at the given time, stored as the gate stores it.</summary>
        static uint Entered(DateTime at, string ip = "127.0.0.9")
        {
            var card = new CardNode() { card = Common.identifier(at), ip = ip, plate = "P" + ip };
            new SQLiteCardProvider().AddOrUpdateCard(card, BizObject.CurrentUser);
            new SQLiteActionProvider().AddOrUpdate(new ActionNode(card.card, ActionNode.ACTION_ENTERED), BizObject.CurrentUser);
            return card.card;
        }

        /// <summary>Entered two and a half hours ago, so the charge does not change within the test.</summary>
        static uint Entered() => Entered(DateTime.Now.AddMinutes(-150));

        static double Due(uint ticket) => Tariff.CalcTicketCostByCard(ticket).cost;

        static List<int> Actions(uint ticket) => new SQLiteActionProvider().GetActionsByCard(ticket).Select(a => a.action).ToList();

        static T Node<T>(PMSProtocol reply) => reply.response.ToNode<T>();

        /// <summary>Runs the body with exitWhenPay off, restoring the configs through setconfigs.</summary>
        static void PayWithoutExit(PmsClient client, Action body)
        {
            string saved = client.Send("getconfigs").response;
            Assert.Equal("ok", client.Send("setconfigs", saved.Replace("\"exitWhenPay\":true", "\"exitWhenPay\":false")).response);
            Assert.False(Dispenser.config.exitWhenPay);
            try { body(); }
            finally { client.Send("setconfigs", saved); }
        }

        /// <summary>The controller stand-in's command log from the given length on.</summary>
        static string StubLog => Environment.GetEnvironmentVariable("TCP102_STUB_LOG").IsNullOrEmpty() ? "tcp102_stub.log" : Environment.GetEnvironmentVariable("TCP102_STUB_LOG");

        static long StubLogLength() => File.Exists(StubLog) ? new FileInfo(StubLog).Length : 0;

        static string StubLogSince(long at)
        {
            using (var f = new FileStream(StubLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = at;
                return new StreamReader(f).ReadToEnd();
            }
        }

        [Fact]
        public void LoginHandsOutATokenThatLaterCommandsCarry()
        {
            using (var client = new PmsClient())
            {
                var login = client.Login("admin", "admin");
                Assert.Matches(@"^authtoken:\S+ False$", login.authtoken);
                Assert.Equal("-1", login.response);
                client.Token = login.authtoken;

                var reply = client.Send("nosuch 1");
                Assert.Equal("nosuch is a wrong command.", reply.response);
                Assert.StartsWith("authtoken:", reply.authtoken);
            }
        }

        [Fact]
        public void CommandsWithoutAGoodTokenAreRefused()
        {
            using (var client = new PmsClient())
            {
                Assert.Equal("", client.Login("admin", "nope").authtoken);
                Assert.Equal("missing", client.Send("help").command);

                client.Token = "authtoken:garbage True";
                var bad = client.Send("help");
                Assert.Equal("relogin", bad.command);
                Assert.Equal("", bad.authtoken);

                client.Token = $"authtoken:{new UserNode("admin", "admin", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60).Credential} False";
                Assert.Equal("relogin", client.Send("help").command);
            }
        }

        [Fact]
        public void HelpListsTheCommandsAndStateSubscribesToGateEvents()
        {
            using (var active = PmsClient.LoggedIn())
            using (var idle = PmsClient.LoggedIn())
            {
                var help = active.Send("help").response.Split(new[] { "; " }, StringSplitOptions.None);
                foreach (string cmd in new[] { "login", "cashier", "paycashier", "refundcashier", "insiders", "ticket_history", "getconfigs", "setconfigs" })
                    Assert.Contains(help, line => line.Split(' ')[0] == cmd);

                Assert.Equal("ok", active.Send("state").response);
                Assert.Equal("help", idle.Send("help").command);
                AgentFixture.Call(Cmds, null, "OnTicketIssued", "ticket 42");
                Assert.Equal("ticket 42", active.Event("issued").response);
                Assert.Null(idle.Event("issued", 500));
            }
        }

        [Fact]
        public void EachCommandActsAsTheUserWhoseTokenItCarries()
        {
            using (var c = PmsClient.LoggedIn())
            {
                Assert.Equal("ok", c.Send("state").response);
                c.Send("saveuser", new UserNode { UserName = "desk_clerk", Password = "pw", Permissions = 1 }.JsonStringfy());
                c.Token = c.Login("desk_clerk", "pw").authtoken;
                var range = c.Send("savercard", new ReservedCardNode { card_from = 906000000, card_to = 906000009 }.JsonStringfy());
                Assert.Equal("desk_clerk", new SQLiteReservedCardProvider().GetReservedByCard(906000000).created_by);
                Assert.Equal(c.Token, range.authtoken);

                // A new admin token, as a re-login after the first one ran out hands out.
                string renewed = new UserNode("admin", "admin", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60).Credential;
                c.Token = $"authtoken:{renewed} False";
                Assert.Contains(renewed, c.Send("state").authtoken);
                AgentFixture.Call(Cmds, null, "OnTicketIssued", "ticket 43");
                Assert.Equal("ticket 43", c.Event("issued").response);
            }
        }

        [Fact]
        public void CashierShowsTheTicketAsEnteredPaidAndExited()
        {
            uint ticket = Entered();
            using (var client = PmsClient.LoggedIn())
            {
                var entered = Node<CashierNode>(client.Send($"cashier {ticket} 0"));
                Assert.True(entered.isValid);
                Assert.False(entered.isPaid || entered.isExit);
                Assert.Equal(ticket, entered.card);
                Assert.Equal("127.0.0.9", entered.ip);
                Assert.Equal(Due(ticket), entered.due_money);
                Assert.True(entered.due_money > 0);
                Assert.Equal(new[] { "دخول" }, entered.history.Select(h => h.log));
                Assert.Contains(entered.insiders.insiders, h => h.card == ticket && h.due_money == entered.due_money);
                Assert.Equal(Dispenser.config.companyName, entered.companyName);
                Assert.Equal($"{Dispenser.config.subName}{ticket}", entered.subName);
                Assert.Equal(Common.datetime_from_identifier(ticket).ToString("MMM dd, yyyy  HH:mm:ss", new System.Globalization.CultureInfo("en-US")), entered.dateTime);

                Assert.Equal(ticket, Node<CashierNode>(client.Send($"cashier {ticket + 3} 5")).card);
                Assert.False(Node<CashierNode>(client.Send($"cashier {ticket + 3} 0")).isValid);

                PayWithoutExit(client, () =>
                {
                    Assert.Equal("ok", client.Send($"paycashier {ticket} {entered.due_money + 5} 0 0").response);
                    var paid = Node<CashierNode>(client.Send($"cashier {ticket} 0"));
                    Assert.True(paid.isPaid);
                    Assert.Equal(entered.due_money + 5, paid.due_money);
                    Assert.Equal($"سداد {entered.due_money + 5:F2}", paid.history.Last().log);
                });
                new SQLiteActionProvider().AddOrUpdate(new ActionNode(ticket, ActionNode.ACTION_EXITED), BizObject.CurrentUser);
                var exited = Node<CashierNode>(client.Send($"cashier {ticket} 0"));
                Assert.True(exited.isExit);
                Assert.Equal(entered.due_money + 5, exited.due_money);
                Assert.DoesNotContain(exited.insiders.insiders, h => h.card == ticket);
            }
        }

        [Fact]
        public void PayCashierRecordsThePaymentAndTheExit()
        {
            uint ticket = Entered(DateTime.Now.AddMinutes(-90), "127.0.0.8");
            double due = Due(ticket);
            using (var client = PmsClient.LoggedIn())
            {
                Assert.True(Dispenser.config.exitWhenPay);
                Assert.Equal("ok", client.Send($"paycashier {ticket} {due} 500 1").response);

                Assert.Equal(new[] { 1, 2, 3 }, Actions(ticket));
                var pay = new SQLiteActionProvider().GetActionsByCard(ticket)[1];
                Assert.Equal(due, pay.due_money);
                Assert.Equal(500, pay.fin);
                Assert.Equal(1, pay.finReason);
                Assert.Equal("admin", pay.modified_by);
                var credit = new SQLiteCreditProvider().GetCardCredits(ticket).Single();
                Assert.Equal(due, credit.due_money);
                Assert.Equal(due, credit.paid);
                var payment = new SQLitePayProvider().GetPaymentsOfCard(ticket).Single();
                Assert.Equal(credit.id, payment.credit_id);
                Assert.Equal(due, payment.ammount);
            }
        }

        [Fact]
        public void PayCashierRefusesALowerAmountASecondPaymentAndAnUnenteredTicket()
        {
            uint ticket = Entered(DateTime.Now.AddMinutes(-210), "127.0.0.7");
            double due = Due(ticket);
            var never = new CardNode() { card = Common.identifier(DateTime.Now.AddMinutes(-30)), ip = "127.0.0.7" };
            new SQLiteCardProvider().AddOrUpdateCard(never, BizObject.CurrentUser);
            using (var client = PmsClient.LoggedIn())
            {
                Assert.StartsWith("Lower cashier ammount refused", client.Send($"paycashier {ticket} {due - 1} 0 0").response);
                Assert.Equal(new[] { 1 }, Actions(ticket));

                Assert.Equal("ok", client.Send($"paycashier {ticket} {due} 0 0").response);
                Assert.StartsWith("Pay again refused", client.Send($"paycashier {ticket} {due} 0 0").response);
                Assert.Single(new SQLitePayProvider().GetPaymentsOfCard(ticket));

                Assert.StartsWith("Entrance problem of ticket", client.Send($"paycashier {never.card} 1000 0 0").response);
                Assert.Empty(Actions(never.card));
                Assert.Equal("invalid", client.Send($"paycashier {never.card + 1} 1000 0 0").response);
            }
        }

        [Fact]
        public void RefundCashierTakesBackAPayment()
        {
            uint ticket = Entered(DateTime.Now.AddMinutes(-270), "127.0.0.6");
            double due = Due(ticket);
            using (var client = PmsClient.LoggedIn())
                PayWithoutExit(client, () =>
                {
                    Assert.StartsWith("Unable to refund", client.Send($"refundcashier {ticket} {due}").response);
                    Assert.Equal("ok", client.Send($"paycashier {ticket} {due} 0 0").response);

                    Assert.Equal("ok", client.Send($"refundcashier {ticket} {due}").response);
                    Assert.Equal(new[] { 1, 2, 5 }, Actions(ticket));
                    Assert.Equal(new[] { due, -due }, new SQLitePayProvider().GetPaymentsOfCard(ticket).Select(p => p.ammount));
                    var refunded = Node<CashierNode>(client.Send($"cashier {ticket} 0"));
                    Assert.False(refunded.isPaid);
                    Assert.Equal("استرجاع", refunded.history.Last().log);

                    Assert.StartsWith("Unable to refund", client.Send($"refundcashier {ticket} {due}").response);
                    Assert.Equal(2, new SQLitePayProvider().GetPaymentsOfCard(ticket).Count);
                    Assert.Equal("invalid", client.Send($"refundcashier {ticket + 1} {due}").response);
                });
        }

        [Fact]
        public void InsidersTicketAndHistoryReadTheStoredTickets()
        {
            using (var client = PmsClient.LoggedIn())
            {
                int before = Node<InsidersNode>(client.Send("insiders")).tickets;
                uint ticket = Entered(DateTime.Now.AddMinutes(-330), "127.0.0.5");
                var inside = Node<InsidersNode>(client.Send("insiders"));
                Assert.Equal(before + 1, inside.tickets);
                Assert.Equal(Due(ticket), inside.insiders.Single(h => h.card == ticket).due_money);

                var card = Node<CardNode>(client.Send($"ticket {ticket}"));
                Assert.Equal(ticket, card.card);
                Assert.Equal("P127.0.0.5", card.plate);
                Assert.Equal(0u, Node<CardNode>(client.Send($"ticket {ticket + 1}")).card);

                Assert.Equal("ok", client.Send($"paycashier {ticket} {Due(ticket)} 500 1").response);
                Assert.Equal(before, Node<InsidersNode>(client.Send("insiders")).tickets);

                var line = Node<CsvNodes>(client.Send("ticket_history 1")).lines.Single(l => l.ticket == ticket);
                Assert.Equal("127.0.0.5", line.id);
                Assert.Equal("P127.0.0.5", line.plate);
                Assert.Equal(Due(ticket), line.amount);
                Assert.Equal(500, line.fin);
                Assert.Equal("مبيت", line.finReason);
                Assert.Equal("admin", line.username);
                Assert.True(line.enter_at > 0 && line.pay_at >= line.enter_at && line.exit_at >= line.pay_at);
            }
        }

        [Fact]
        public void PrintAndTheBarrierCommandsReachTheController()
        {
            uint ticket = Entered(DateTime.Now.AddMinutes(-20), "127.0.0.4");
            using (var client = PmsClient.LoggedIn())
            {
                long at = StubLogLength();
                Assert.Equal("ok", client.Send($"print {ticket} 127.0.0.41").response);
                Assert.Contains("RS232Transmit 127.0.0.41 seq=0 com=4", StubLogSince(at));
                Assert.Equal("none", client.Send($"print {ticket + 1} 127.0.0.42").response);

                Assert.Equal("ok", client.Send("openbarrier 127.0.0.43").response);
                Assert.Contains("RelayControl 127.0.0.43", StubLogSince(at));
                Assert.Contains("PlayVoice 127.0.0.43 seq=1 voices=56", StubLogSince(at));
                Assert.Equal("ok", client.Send("closebarrier 127.0.0.44").response);
                Assert.Contains("BarrierControl 127.0.0.44 seq=1 barrier_cmd=0", StubLogSince(at));
                Assert.DoesNotContain("127.0.0.42", StubLogSince(at));
            }
        }

        [Fact]
        public void SetConfigsReplacesAndSavesTheSettingsAndTheTariffPrices()
        {
            using (var client = PmsClient.LoggedIn())
            {
                string saved = client.Send("getconfigs").response;
                var configs = Serializer<PMSConfigs>.Parse(saved, Serializer<PMSConfigs>.typesList).data;
                configs.dispenser.companyName = "Desk Park";
                configs.dispenser.shift0Price = 31;
                configs.dispenser.shift1Price = 32;
                configs.dispenser.shift2Price = 33;
                configs.screen.total = 321;
                string changed = new Serializer<PMSConfigs>() { data = configs }.ToJson(Serializer<PMSConfigs>.typesList);
                try
                {
                    Assert.Equal("ok", client.Send("setconfigs", changed).response);
                    Assert.Equal(changed, client.Send("getconfigs").response);
                    Assert.Equal("Desk Park", Dispenser.config.companyName);
                    Assert.Equal(321, D16Screen.config.total);
                    Assert.Equal(changed, File.ReadAllText(Common.agentConfigsFilePath));
                    Assert.All(Tariff.Tariffs.Values, day => Assert.Equal(new[] { 31.0, 32, 33 }, day.Select(l => l.Price)));
                    Assert.Equal("ok", client.Send("updatescreen").response);
                    Assert.Equal("Done", client.Send("refresh").response);
                }
                finally
                {
                    Assert.Equal("ok", client.Send("setconfigs", saved).response);
                }
                Assert.Equal(saved, client.Send("getconfigs").response);
                Assert.Equal(saved, File.ReadAllText(Common.agentConfigsFilePath));
                Assert.Equal(Dispenser.config.shift2Price, Tariff.Tariffs["Mon"][2].Price);
            }
        }

        [Fact]
        public void TheLogChannelCarriesAgentLinesWhileEnabledAndLoudMessages()
        {
            using (var log = new PmsClient("/pmslog", "PMS_LOG_Port"))
            using (var client = PmsClient.LoggedIn())
            {
                client.Login("admin", "desk-secret");
                Assert.NotNull(log.Next(p => p.session_id.EndsWith("Command(login admin)")));
                Assert.Null(log.Next(p => p.session_id.Contains("desk-secret"), 500));

                client.Send("marker1");
                Assert.NotNull(log.Next(p => p.session_id.StartsWith("AGENT | ") && p.session_id.Contains("Command(marker1)")));

                client.Post("log server disable");
                try
                {
                    client.Send("marker2");
                    Assert.Null(log.Next(p => p.session_id.Contains("marker2"), 500));
                }
                finally
                {
                    client.Post("log server enable");
                }
                client.Send("marker3");
                Assert.NotNull(log.Next(p => p.session_id.Contains("Command(marker3)")));

                client.Post("log loud cashier hello desk");
                Assert.NotNull(log.Next(p => p.session_id == "hello desk"));
                client.Post("log loud cashier");
                Assert.NotNull(log.Next(p => p.session_id == null));
            }
        }

        [Fact]
        public void VerifySendsTheLicenceStateToEveryLoggedInClient()
        {
            var onVerify = (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>), Cmds.GetMethod("OnLicenseVerify"));
            PMSLicense.OnVerify += onVerify;
            try
            {
                using (var other = PmsClient.LoggedIn())
                using (var client = PmsClient.LoggedIn())
                {
                    other.Send("help");
                    client.Post("verify");
                    Assert.Equal("False", client.Event("verify").response);
                    Assert.Equal("False", other.Event("verify").response);
                }
            }
            finally
            {
                PMSLicense.OnVerify -= onVerify;
            }
        }
    }
}
