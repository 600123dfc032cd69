using System.Drawing;

namespace PMS105CL
{
    public class D16ScreenConfig
    {
        public string screeID = "D16-D22-A250C";
        public int total = 100;
        /// <summary>
        /// An empty text shows the screen's template textTmplId.
        /// </summary>
        public string text = "";
        public int textTmplId = 1;
        public int fontId = 1;
        public int fontSize = 14;
        public Color color = Color.Yellow;
        public Text_ALIGN align = Text_ALIGN.Center;
        public int sepMargin = 3;
        public int allMargin = 1;
        public int lnWidth = 2;
        public string localIP = "203.0.113.8";
        public int udpPort = 9526;
    }
}
