using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PMS105CL;
using PMS105CL.IpHlpApiDotnet;
using Xunit;

namespace PMS105.Tests
{
    /// <summary>
    /// The calls a cashier client makes into the library.
    /// </summary>
    [Collection("agent")]
    public class ClientLibraryTests
    {
        const string Ctr = "127.0.0.58";

        static string[] StubLog()
        {
            string log = Environment.GetEnvironmentVariable("TCP102_STUB_LOG") ?? "tcp102_stub.log";
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        static byte[] Spooled(string printer)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("PRINTER_SPOOL_DIR") ?? Path.GetTempPath(), printer + ".prn");
            byte[] job = File.Exists(file) ? File.ReadAllBytes(file) : null;
            File.Delete(file);
            return job;
        }

        [Fact]
        public void AnInvoiceIsSpooledAsRawEscPosFromAFileOrAnImage()
        {
            string image = Path.Combine(Path.GetTempPath(), "client-test-invoice.png");
            using (var bmp = new Bitmap(2, 25))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.White);
                bmp.SetPixel(1, 9, Color.Black);
                bmp.SetPixel(0, 24, Color.Black);
                bmp.Save(image);
            }
            Spooled("client-test");
            var printer = new KP352Printer.Printer("client-test", image);

            printer.PrintInvoice("client-test", image + ".missing");
            Assert.Null(Spooled("client-test"));

            // Reset, two 24-dot bands of 2 columns (3 bytes each, top dot in bit 7), drawer pulse, cut.
            byte[] invoice = {
                0x1B, 0x40, 0x1B, 0x33, 24,
                0x1B, 0x2A, 33, 2, 0, 0, 0, 0, 0, 0x40, 0, 10,
                0x1B, 0x2A, 33, 2, 0, 0x80, 0, 0, 0, 0, 0, 10,
                0x1B, 0x33, 30, 0x1B, 0x70, 0, 50, 250, 0x1D, 0x56, 66, 3 };
            printer.PrintInvoice("client-test", image);
            Assert.Equal(invoice, Spooled("client-test"));
            printer.PrintInvoice("client-test", Image.FromFile(image));
            Assert.Equal(invoice, Spooled("client-test"));
            File.Delete(image);
        }

        [Fact]
        public void ControllerCallsReachTheControllerWithTheBytesTheyBuild()
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("TCP102_STUB_PORT") ?? "8008");
            bool ownListener = new IPHelper().IsTcpPortAvailable(port);
            if (ownListener)
                Assert.True(SDK.InitDLL(Ctr));
            try
            {
                int seen = StubLog().Length;
                Assert.Equal(0, SDK.LedDisplay(Ctr, "Paid 20"));
                Assert.Equal(0, SDK.WriteIO(Ctr, true, false, true, true));
                var sent = StubLog().Skip(seen);
                Assert.Contains($"LedDisplay {Ctr} seq=1 len=7 text=Paid 20", sent);
                Assert.Contains($"WriteIO {Ctr} seq=1 io_data=0x0D", sent);
                Assert.Equal(255, SDK.RS232Transmit(Ctr, "COM9", 0, new byte[1], 0, 1));
                Assert.DoesNotContain(StubLog().Skip(seen), l => l.StartsWith("RS232Transmit " + Ctr));

                using (var upload = new TcpClient("127.0.0.1", port))
                {
                    var stream = upload.GetStream();
                    var line = System.Text.Encoding.ASCII.GetBytes($"IO {Ctr} 1 0000080D 00000000\n");
                    stream.Write(line, 0, line.Length);
                    new StreamReader(stream).ReadLine();
                }
                string fullText = "";
                Assert.Equal("D 8 0 0", SDK.ReadIO(Ctr, ref fullText));
                Assert.Contains("1 – OFF，Defined as Entrance", fullText);
            }
            finally
            {
                if (ownListener)
                    SDK.DllExit();
            }
        }

        [Fact]
        public void ACardLoadedIntoTheControllersListReadsBack()
        {
            var card = new API.STRUCT_CARD_LIST();
            Assert.Equal(0, SDK.LoadCardList(Ctr, 7, 3000000050, 1, 2030, 1, 2, "ABC 123"));
            Assert.Equal(0, SDK.ReadCardList(Ctr, 1, 3, 7, ref card));
            Assert.Equal((3000000050u, 2030), (card.CardID, (int)card.StopEffectTimeYear));
            Assert.Contains($"ReadCardList {Ctr} seq=1 list_seq=7 card=3000000050 type=1 stop=2030-01-02 plate=ABC 123", StubLog());
        }

        [Fact]
        public void GetHostIPAnswersThisMachinesAddressInTheControllersSubnetOnly()
        {
            // Of this machine's addresses, the one its host name resolves to answers itself.
            var own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address).First(a => a.AddressFamily == AddressFamily.InterNetwork && NetworkUtilities.GetHostIP(a.ToString()) == a.ToString());
            byte[] peer = own.GetAddressBytes();
            peer[3] = (byte)~peer[3];

            Assert.Equal(own.ToString(), NetworkUtilities.GetHostIP(new IPAddress(peer).ToString()));
            Assert.Equal("0.0.0.0", NetworkUtilities.GetHostIP("203.0.113.7"));
        }

        [Fact]
        public void TestCardTellsTheTicketAndItsCost()
        {
            uint card = Common.identifier(DateTime.Now.AddHours(-3));
            string reasoning = Tariff.TestCard(card);
            Assert.Contains($"Ticket: {card}", reasoning);
            Assert.Contains("totalCost:", reasoning);
            card = Common.identifier(DateTime.Now);
            reasoning = Tariff.TestCard(card);
            Assert.Contains($"allowance period ({Tariff.AllowanceFreeMin})min - Ticket: {card}", reasoning);
            Assert.EndsWith("cost: 0", reasoning.Trim());
        }

        [Fact]
        public void PlateFormatNeedsABarAndDigits()
        {
            Assert.True(Plate.IsCorrectPlateFormat("ب ط ل | 042"));
            Assert.False(Plate.IsCorrectPlateFormat("ب ط ل 042"));
        }

        [Fact]
        public void TheClientSideReadsItsSettingsFromTheUsersApplicationData()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pms_client_data", "Config");
            string[] files = { Path.Combine(folder, "client_configs.json"), Path.Combine(folder, "tariff.json") };
            string[] kept = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
            var client = new Serializer<PMSConfigs> { data = new PMSConfigs() };
            client.data.dispenser.companyName = "Client side";
            client.data.dispenser.shift0Price = 77;
            try
            {
                File.WriteAllText(files[0], client.ToJson(Serializer<PMSConfigs>.typesList));
                Configs.Load(false);
                Assert.Equal("Client side", Dispenser.config.companyName);
                Tariff.Load(false);
                Assert.Equal(77, Tariff.Tariffs["Mon"][0].Price);
            }
            finally
            {
                Configs.Load(true);
                for (int i = 0; i < files.Length; i++)
                    if (kept[i] == null) File.Delete(files[i]); else File.WriteAllText(files[i], kept[i]);
            }
        }
    }
}
