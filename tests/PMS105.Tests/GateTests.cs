using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PMS105Agent;
using PMS105CL;
using PMS105CL.IpHlpApiDotnet;
using PMS105CL.Provider;
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;
using Xunit;

namespace PMS105.Tests
{
    /// <summary>
    /// The controller side started behind the licence as TryConnectServer starts it, one active
    /// client, and the members the gates know: Fleet holds every plate Plate.ReadPlateNumber can
    /// read (rnd 0..510) at gates .51 and .52 only, Member passes by card at every gate.
    /// </summary>
    public class GateServer : IDisposable
    {
        public const uint Fleet = 3105001, Member = 3106001;
        public readonly PmsClient Client = PmsClient.LoggedIn();
        readonly List<CreditNode> credits = new List<CreditNode>();

        public GateServer()
        {
            AgentFixture.Call(typeof(PMS105Agent.PMS105Agent), Program.Agent, "HookDispenserEvents");
            Program.Agent.Server.Init();
            Client.Send("state");
            // Clients other test classes closed are dropped by the first event sent; two events
            // sent at once then race on the same dictionary, so one lone event goes first.
            GateTests.Upload(GateTests.Leave("127.0.0.10", true));
            Client.Event("loop");
            string[] states = { "ب ط ل", "ر ع د", "أ س د", "ف ه د", "ش م س", "ق م ر", "ب ر ق" };
            var members = new SQLiteMemberProvider();
            for (int rnd = 0; rnd <= 510; rnd++)
                members.AddOrUpdate(new MemberNode { card = Fleet, plate = $"{states[rnd % 7]} | {rnd:D3}", access = "127.0.0.51,127.0.0.52" }, BizObject.CurrentUser);
            members.AddOrUpdate(new MemberNode { card = Member, plate = "-" }, BizObject.CurrentUser);
            foreach (uint card in new[] { Fleet, Member })
            {
                var credit = new CreditNode { card = card, start = Common.identifier_in_sec() - 60, end = Common.identifier_in_sec() + 86400, due_money = 100, paid = 100 };
                new SQLiteCreditProvider().AddOrUpdate(credit, BizObject.CurrentUser);
                credits.Add(credit);
            }
        }

        public void Dispose()
        {
            foreach (var credit in credits)
            {
                credit.end = credit.start;
                new SQLiteCreditProvider().AddOrUpdate(credit, BizObject.CurrentUser);
            }
            Program.Agent.Server.Stop();
            Client.Dispose();
        }
    }

    [Collection("agent")]
    public class GateTests : IClassFixture<GateServer>
    {
        const uint Gate = 1u << (int)IOData.MACHINE_GATE, Button = 1u << (int)IOData.PICK_TICKET_BUTTON, Loop = 1u << (int)IOData.LAZER;
        static readonly string log = Path.GetFullPath(Environment.GetEnvironmentVariable("TCP102_STUB_LOG") ?? "tcp102_stub.log");
        readonly long mark = File.Exists(log) ? new FileInfo(log).Length : 0;
        readonly PmsClient client;

        public GateTests(GateServer server) { client = server.Client; }

        /// <summary>Sends upload lines as the controller would; each must be answered OK.</summary>
        internal static void Upload(params string[] lines)
        {
            using (var tcp = new TcpClient("127.0.0.1", Dispenser.config.serverPort))
            using (var answers = new StreamReader(tcp.GetStream()))
            {
                var writer = new StreamWriter(tcp.GetStream()) { NewLine = "\n", AutoFlush = true };
                foreach (string line in lines)
                {
                    writer.WriteLine(line);
                    Assert.Equal("OK", answers.ReadLine());
                }
            }
        }

        static string Io(string gate, uint io, uint changed) => $"IO {gate} 1 {io:X8} {changed:X8}";
        internal static string Arrive(string gate, bool entrance) => Io(gate, entrance ? Gate : 0, Loop);
        internal static string Leave(string gate, bool entrance) => Io(gate, (entrance ? Gate : 0) | Loop, Loop);
        static string Press(string gate, bool car = true) => Io(gate, Gate | Button | (car ? 0 : Loop), Button);
        static string Card(string gate, uint card) => $"CARD {gate} 1 1 {card}";
        static string Says(Voice voice) => $"PlayVoice voices={(byte)voice}";

        /// <summary>The commands this test sent to a gate, as "name args|name args…" without ip and seq.</summary>
        string Commands(string gate)
        {
            using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Seek(mark, SeekOrigin.Begin);
                var lines = new StreamReader(file).ReadToEnd().Split('\n').Select(l => l.Split(' ')).Where(w => w.Length > 2 && w[1] == gate);
                return string.Join("|", lines.Select(w => string.Join(" ", w.Take(1).Concat(w.Skip(3)))));
            }
        }

        PMSProtocol Event(string command, string response) =>
            client.Next(p => p.session_id == PMSProtocol.PERMINANTE_SESSION_OF_AGENT && p.command == command && p.response == response);

        static int LastAction(uint card) => new SQLiteActionProvider().CardLastAction(new CardNode { card = card });

        static bool Permit(string gate) => (bool)AgentFixture.Call(typeof(Dispenser), null, "AllowIssueTicket_Get", gate);

        /// <summary>Stores a ticket as the entrance does and gives it these actions.</summary>
        static void Ticket(uint card, params int[] actions)
        {
            new SQLiteCardProvider().AddOrUpdateCard(new CardNode { card = card, ip = "127.0.0.70" }, BizObject.CurrentUser);
            foreach (int action in actions)
                new SQLiteActionProvider().AddOrUpdate(new ActionNode(card, action), BizObject.CurrentUser);
        }

        const string Open = "RelayControl relay_cmd=0x31|RelayControl relay_cmd=0x40|RelayControl relay_cmd=0x10";
        const string Close = "RelayControl relay_cmd=0x30|RelayControl relay_cmd=0x41|RelayControl relay_cmd=0x10|BarrierControl barrier_cmd=0";
        const string Stop = "RelayControl relay_cmd=0x30|RelayControl relay_cmd=0x40|RelayControl relay_cmd=0x11";

        [Fact]
        public void InitStartsTheControllerListenerWithItsCallbacksAndStopFreesThePort()
        {
            int port = Dispenser.config.serverPort;
            Program.Agent.Server.Stop();
            Assert.True(new IPHelper().IsTcpPortAvailable(port));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            Program.Agent.Server.Init();
            Assert.False(new IPHelper().IsTcpPortAvailable(port));
            Upload(Io("127.0.0.11", Gate | Loop, 0));
        }

        [Fact]
        public void ACarOnTheLoopOfAnEntranceIsAskedToPressForATicketAndAtAnExitWelcomed()
        {
            Upload(Arrive("127.0.0.21", true), Arrive("127.0.0.22", false));
            Assert.StartsWith($"LightControl light_cmd=1|SetTime time=", Commands("127.0.0.21"));
            Assert.EndsWith($"{Stop}|{Says(Voice.PRSS_BUTTON)}", Commands("127.0.0.21"));
            Assert.True(Permit("127.0.0.21"));
            Assert.NotNull(Event("loop", "127.0.0.21"));
            Assert.EndsWith($"{Stop}|{Says(Voice.WELCOM)}", Commands("127.0.0.22"));
            Assert.False(Permit("127.0.0.22"));
        }

        [Fact]
        public void TheButtonPrintsATicketOpensTheBarrierAndStoresTheCardOnce()
        {
            double timeout = Dispenser.config.gateOpenTimeOutInSec;
            Dispenser.config.gateOpenTimeOutInSec = 0.2;
            try
            {
                Upload(Arrive("127.0.0.31", true), Press("127.0.0.31"));
                uint ticket = uint.Parse(client.Event("issued").response);
                CardNode card = new SQLiteCardProvider().GetCardByID(ticket);
                Assert.Equal("127.0.0.31", card.ip);
                Assert.True(Plate.IsCorrectPlateFormat(card.plate));
                string sent = Commands("127.0.0.31");
                var pieces = sent.Split('|').Where(c => c.StartsWith("RS232Transmit com=4 ")).ToList();
                Assert.All(pieces.Take(pieces.Count - 1), c => Assert.Contains(" len=64 ", c));
                string printed = string.Concat(pieces.Select(c => c.Substring(c.IndexOf("data=") + 5)));
                Assert.Contains(BitConverter.ToString(Encoding.ASCII.GetBytes($"No.: {ticket}")).Replace("-", ""), printed);
                Thread.Sleep(1000);
                Assert.Contains($"{pieces.Last()}|{Open}|PlayVoice voices=56|RelayControl relay_cmd=0x30", Commands("127.0.0.31"));
                Assert.False(Permit("127.0.0.31"));
                Upload(Press("127.0.0.31"));
                Assert.EndsWith(Says(Voice.FULL), Commands("127.0.0.31"));
                Assert.Equal(pieces.Count, Commands("127.0.0.31").Split('|').Count(c => c.StartsWith("RS232Transmit")));
            }
            finally
            {
                Dispenser.config.gateOpenTimeOutInSec = timeout;
            }
        }
        [Fact]
        public void NoCarOrAFullParkGetsTheFullVoiceAndNoTicket()
        {
            int total = D16Screen.config.total;
            try
            {
                Upload(Press("127.0.0.32", car: false));
                Assert.EndsWith(Says(Voice.FULL), Commands("127.0.0.32"));
                Upload(Arrive("127.0.0.32", true));
                D16Screen.config.total = Dispenser.GetOccupiedPlaces();
                Upload(Press("127.0.0.32"));
                Assert.EndsWith($"{Says(Voice.PRSS_BUTTON)}|{Says(Voice.FULL)}", Commands("127.0.0.32"));
                Assert.DoesNotContain("RS232Transmit", Commands("127.0.0.32"));
            }
            finally
            {
                D16Screen.config.total = total;
            }
        }

        [Fact]
        public void TheCarLeavingTheLoopRecordsTheEntryOfItsTicketAndClosesTheBarrier()
        {
            Upload(Arrive("127.0.0.41", true), Press("127.0.0.41"));
            string ticket = client.Event("issued").response;
            Upload(Leave("127.0.0.41", true));
            Assert.Equal(ActionNode.ACTION_ENTERED, LastAction(uint.Parse(ticket)));
            Assert.EndsWith($"PlayVoice voices=56|LightControl light_cmd=0|{Close}", Commands("127.0.0.41"));
            Assert.NotNull(Event("enter", ticket));
        }

        [Fact]
        public void AMembersPlateOpensTheBarrierAndRecordsThePassThatTheCarLeavingOnlyCloses()
        {
            Upload(Arrive("127.0.0.52", false), Leave("127.0.0.52", false), Arrive("127.0.0.51", true));
            Assert.NotNull(Event("member", $"{GateServer.Fleet} enter"));
            Assert.Equal(ActionNode.ACTION_ENTERED, LastAction(GateServer.Fleet));
            Assert.Equal("127.0.0.51", new SQLiteCardProvider().GetCardByID(GateServer.Fleet).ip);
            Assert.EndsWith($"|{Open}|PlayVoice voices=56", Commands("127.0.0.51"));
            Assert.False(Permit("127.0.0.51"));
            int actions = new SQLiteActionProvider().GetActionsByCard(GateServer.Fleet).Count;
            Upload(Leave("127.0.0.51", true));
            Assert.EndsWith($"PlayVoice voices=56|LightControl light_cmd=0|{Close}", Commands("127.0.0.51"));
            Assert.Equal(actions, new SQLiteActionProvider().GetActionsByCard(GateServer.Fleet).Count);
        }

        [Fact]
        public void AMemberEnteringOrLeavingTwiceInARowIsRefusedWithItsVoice()
        {
            Upload(Arrive("127.0.0.51", true), Leave("127.0.0.51", true), Arrive("127.0.0.51", true), Leave("127.0.0.51", true));
            Assert.Contains(Says(Voice.CANT_ENTER_SUBS_TWICE), Commands("127.0.0.51"));
            Upload(Arrive("127.0.0.52", false), Leave("127.0.0.52", false), Arrive("127.0.0.52", false), Leave("127.0.0.52", false));
            Assert.Contains(Says(Voice.CANT_LEAVE_SUBS_TWICE), Commands("127.0.0.52"));
            var actions = new SQLiteActionProvider().GetActionsByCard(GateServer.Fleet).Select(a => a.action).Reverse().Take(2);
            Assert.Equal(new[] { ActionNode.ACTION_EXITED, ActionNode.ACTION_ENTERED }, actions);
        }

        [Fact]
        public void AnActiveMembersCardAtAnEntranceWithACarWaitingOpensTheBarrierAndRecordsTheEntry()
        {
            Upload(Arrive("127.0.0.61", true), Card("127.0.0.61", GateServer.Member));
            Assert.EndsWith($"{Says(Voice.PRSS_BUTTON)}|{Open}|PlayVoice voices=56", Commands("127.0.0.61"));
            Assert.Equal(ActionNode.ACTION_ENTERED, LastAction(GateServer.Member));
            Assert.NotNull(Event("member", $"{GateServer.Member} enter"));
        }

        [Fact]
        public void APaidTicketAtAnExitLeavesAndIsCollectedAndAMemberLeavesWithoutPaying()
        {
            Ticket(3107001, ActionNode.ACTION_ENTERED, ActionNode.ACTION_REGISTERED);
            Upload(Arrive("127.0.0.71", false), Card("127.0.0.71", 3107001));
            Assert.EndsWith($"{Says(Voice.WELCOM)}|{Open}|PlayVoice voices=57", Commands("127.0.0.71"));
            Assert.Equal(ActionNode.ACTION_EXITED, LastAction(3107001));
            Assert.NotNull(Event("collect", "3107001"));
            Assert.NotNull(Event("exit", "3107001"));
            Upload(Card("127.0.0.71", GateServer.Member));
            Assert.Equal(ActionNode.ACTION_EXITED, LastAction(GateServer.Member));
            Assert.NotNull(Event("member", $"{GateServer.Member} exit"));
            Assert.Empty(new SQLitePayProvider().GetPaymentsOfCard(GateServer.Member));
        }

        [Fact]
        public void AnUnpaidTicketATicketAlreadyOutAndAnUnknownCardDoNotOpenTheExit()
        {
            Ticket(3107002, ActionNode.ACTION_ENTERED);
            Ticket(3107003, ActionNode.ACTION_ENTERED, ActionNode.ACTION_REGISTERED, ActionNode.ACTION_EXITED);
            Upload(Arrive("127.0.0.72", false), Card("127.0.0.72", 3107002), Card("127.0.0.72", 3107003), Card("127.0.0.72", 3107009));
            Assert.EndsWith($"{Says(Voice.WELCOM)}|{Says(Voice.INVALID_CARD)}|{Says(Voice.CANT_LEAVE_TWICE)}|{Says(Voice.GOODBYE)}", Commands("127.0.0.72"));
            Assert.Equal(ActionNode.ACTION_ENTERED, LastAction(3107002));
            Assert.Equal(ActionNode.ACTION_EXITED, LastAction(3107003));
        }
    }
}
