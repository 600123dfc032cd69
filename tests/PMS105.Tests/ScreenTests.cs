using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;
using Xunit;

namespace PMS105.Tests
{
    /// <summary>
    /// The D16 screen on the SDKLibrary stand-in: each screen's files are in Store/&lt;screen id&gt;.
    /// </summary>
    [Collection("agent")]
    public class ScreenTests : IDisposable
    {
        static readonly string Store = Path.GetFullPath("hdsdk");
        const string Other = "D16-TEST-OTHER";
        readonly D16ScreenConfig config = D16Screen.config;
        readonly string id = D16Screen.config.screeID;
        readonly int total = D16Screen.config.total, tmpl = D16Screen.config.textTmplId;
        readonly string devices = Environment.GetEnvironmentVariable("HDSDK_DEVICES"), store = Environment.GetEnvironmentVariable("HDSDK_STORE");

        public ScreenTests()
        {
            if (Directory.Exists(Store))
                Directory.Delete(Store, true);
            Environment.SetEnvironmentVariable("HDSDK_STORE", Store);
        }

        public void Dispose()
        {
            D16Screen.Stop();
            config.screeID = id;
            config.total = total;
            config.textTmplId = tmpl;
            Environment.SetEnvironmentVariable("HDSDK_DEVICES", devices);
            Environment.SetEnvironmentVariable("HDSDK_STORE", store);
        }

        static object Field(object target, string name) =>
            (target?.GetType() ?? typeof(D16Screen)).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(target);

        static D16ScreenInfo Screen => (D16ScreenInfo)Field(Field(null, "single_screen"), "screenInfo");

        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        static string OnDevice(string device, string file) => Path.Combine(Store, device, file);

        /// <summary>Starts the screen with these devices on the LAN and waits for the configured one.</summary>
        static void Start(params string[] devices)
        {
            Environment.SetEnvironmentVariable("HDSDK_DEVICES", string.Join(",", devices));
            D16Screen.Start();
            Until(() => Screen?._screenImg?.screenImageFilePath == Path.Combine(Common.agentScreenFolderPath, D16Screen.config.screeID + ".gif"));
        }

        /// <summary>An update as the gate sends it; returns the GIF the screen then holds.</summary>
        static byte[] Update()
        {
            D16Screen.OnUpdateScreen(D16Screen.ENTER);
            Until(() => !Screen.isDisplaying);
            return File.ReadAllBytes(OnDevice(D16Screen.config.screeID, D16Screen.config.screeID + ".gif"));
        }

        [Fact]
        public void AnUpdateLeavesTheDrawnGifAndAProgramShowingItOnTheConfiguredScreen()
        {
            Start(id);
            byte[] shown = Update();
            Assert.Equal(File.ReadAllBytes(Path.Combine(Common.agentScreenFolderPath, id + ".gif")), shown);
            Assert.Contains($"file=\"{id}.gif\"", File.ReadAllText(OnDevice(id, "program.xml")));
        }

        [Fact]
        public void AnUpdateBeforeTheScreenIsFoundIsDroppedUndrawn()
        {
            string drawn = Path.Combine(Common.agentScreenFolderPath, id + ".gif");
            if (File.Exists(drawn))
                File.Delete(drawn);
            Environment.SetEnvironmentVariable("HDSDK_DEVICES", "");
            D16Screen.Start();
            D16Screen.OnUpdateScreen(D16Screen.ENTER);
            Thread.Sleep(300);
            Assert.Null(Screen);
            Assert.False(File.Exists(drawn));
        }

        [Fact]
        public void TwoUpdatesWithDifferentOccupancyShowDifferentImages()
        {
            Start(id);
            byte[] before = Update();
            var actions = new SQLiteActionProvider();
            actions.AddOrUpdate(new ActionNode(0x5C2E01, ActionNode.ACTION_ENTERED), BizObject.CurrentUser);
            byte[] taken = Update();
            actions.AddOrUpdate(new ActionNode(0x5C2E01, ActionNode.ACTION_EXITED), BizObject.CurrentUser);
            Assert.NotEqual(before, taken);
            Assert.Equal(before, Update());
        }

        [Fact]
        public void TheTrafficTemplateShowsRedAtNoFreePlacesAndGreenWithPlaces()
        {
            Start(id);
            config.textTmplId = 3;
            config.total = Dispenser.GetOccupiedPlaces();
            byte[] full = Update();
            Color stop = SignalColor();
            config.total += 5;
            Assert.NotEqual(full, Update());
            Color go = SignalColor();
            Assert.True(stop.R > stop.G && go.G > go.R, $"{stop} {go}");
        }

        static Color SignalColor()
        {
            using (var gif = new Bitmap(OnDevice(D16Screen.config.screeID, D16Screen.config.screeID + ".gif")))
                return gif.GetPixel(95, 105);
        }

        [Fact]
        public void TheArabicNumberColumnAndItsSeparatorFollowTheNumbers()
        {
            Start(id);
            Assert.NotEqual(Separator(Text_ALIGN.Center), Separator(Text_ALIGN.Right));
        }

        /// <summary>Draws the statistics template; returns the column most often yellow, its separator.</summary>
        static int Separator(Text_ALIGN align)
        {
            Screen.ScreenImg.Clear();
            Bitmap drawn = Screen.ScreenImg.WriteLine(Screen.ScreenImg.templates[1], 1, 14, Color.Yellow, align, 1, 3, 1, 2);
            return Enumerable.Range(0, 128).OrderByDescending(x => Enumerable.Range(0, 128).Count(y => drawn.GetPixel(x, y).ToArgb() == Color.Yellow.ToArgb())).First();
        }

        [Fact]
        public void AScreenNotAskedForIsClearedOfItsImagesAndProgram()
        {
            config.screeID = Other;
            Start(Other);
            Update();
            D16Screen.Stop();
            config.screeID = id;
            Start(id, Other);
            Until(() => !Directory.GetFiles(Path.Combine(Store, Other), "*.gif").Any()
                && !File.ReadAllText(OnDevice(Other, "program.xml")).Contains("<program"));
        }
    }
}
