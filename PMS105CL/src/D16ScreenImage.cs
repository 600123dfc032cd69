/*
 * Renders short multi-line texts into a fixed-size bitmap and saves the bitmap as a GIF, using one
 * of two layouts. WriteLine is the entry point. Text that contains the traffic_signal marker gets
 * a traffic layout: labelled numbers, a status line and a stop/go sign below them. Any other text
 * is drawn as one block; when a template id is given, its digit runs and dash runs are then
 * located by GDI+ character-range measurement, blanked out and redrawn as a right-aligned number
 * column with rule lines. The bitmap, its Graphics and the measured lists are shared state reused
 * across calls, so Init must run before any drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PMS105CL.Properties;
using static WebSocketSharp.Ext;
using static WebSocketSharp.WebSocket;

namespace PMS105CL
{
    public class D16ScreenImage
    {
        /// <summary>
        /// Canvas that every drawing method targets. WriteLine returns this same instance, so later
        /// calls change the bitmap that earlier callers hold.
        /// </summary>
        Bitmap devCnx = null;
        /// <summary>
        /// Bound to devCnx by Init and null until then, so Clear or WriteLine called before Init
        /// throws.
        /// </summary>
        Graphics graphics = null;
        /// <summary>
        /// Target of every save in WriteLine. It is set by DefineGifFileName, which both Init(w, h,
        /// name) and Who call.
        /// </summary>
        public string screenImageFilePath;
        /// <summary>
        /// Selects the agent or client folders in DefineGifFileName. Only Who sets it, so a path
        /// built before Who uses the client folders.
        /// </summary>
        bool isAgent;

        public int width = 128;
        public int height = 128;
        public PrivateFontCollection privateFontCollection = new PrivateFontCollection();

        /// <summary>
        /// Digit runs and dash runs found by the last AdjustNums call, together with their measured
        /// on-screen rectangles.
        /// </summary>
        List<WordInfo> numsInfo = new List<WordInfo>();
        List<WordInfo> lnsInfo = new List<WordInfo>();
        
        /// <summary>
        /// Sample screen texts. Digit runs mark the numbers to column-align, a run of dashes marks
        /// a rule, &lt;a,b&gt; holds the two status options, and traffic_signal selects the traffic
        /// layout. Entry i pairs with tempLang[i].
        /// </summary>
        public List<string> templates = new List<string>()
        {
            "الوقت ذهب لا يعود\r\nفاغتنمه بكل جد\r\nالعمل باب السعادة\r\nفاجتهد ولا تتكلل\r\nقم واكتسب الخبرة\r\nوتعلم من الأخطاء",
            "الأماكن 110\r\n--\r\nمتاح 060\r\nمشغول 050",
            "Places  110\r\n--\r\nReady 060\r\nTaken 050",
            "مرحبا بكم\r\n:متاح 060\r\n <كامل العدد,الجراج مفتوح>\r\ntraffic_signal",
            "Welcome\r\nReady: 060\r\nPark is <Closed,Opened>\r\ntraffic_signal"
        };

        /// <summary>
        /// Language per template id. Arabic places labels and numbers right-to-left; English places
        /// them left-to-right.
        /// </summary>
        Text_LANG[] tempLang = new Text_LANG[]
        {
            Text_LANG.Arabic,
            Text_LANG.Arabic,
            Text_LANG.English,
            Text_LANG.Arabic,
            Text_LANG.English
        };


        /// <summary>
        /// Gap in pixels between the number column and its separator line. WriteLine overwrites
        /// this field and the next two with its arguments.
        /// </summary>
        int sepMargin = 3;
        /// <summary>
        /// Horizontal shift applied to the whole statistics image, and the inset of the rule lines
        /// at both ends.
        /// </summary>
        int allMargin = 1;
        /// <summary>
        /// Thickness in pixels of the rule lines, the separator strokes and the stop sign's circle.
        /// </summary>
        int lnWidth = 2;

        public D16ScreenImage() { }
        public D16ScreenImage(int w, int h) { width = w; height = h; }

        /// <summary>
        /// Sets the size and output path before Init(), so that the new bitmap is created at the
        /// new size.
        /// </summary>
        public void Init(int w, int h, string gifFileName)
        {
            width = w; height = h;
            DefineGifFileName(gifFileName);
            Init();
        }
        /// <summary>
        /// An empty name falls back to Common's default screen file. Otherwise the name is placed
        /// in the agent or client screen folder, e.g. "7.gif" for screen 7.
        /// </summary>
        private void DefineGifFileName(string gifFileName)
        {
            if (string.IsNullOrEmpty(gifFileName))
            {
                screenImageFilePath = isAgent ? Common.agentScreenFilePath : Common.clientScreenFilePath;
            }
            else
            {
                screenImageFilePath = Path.Combine(isAgent ? Common.agentScreenFolderPath : Common.clientScreenFolderPath, gifFileName);
            }
        }
        /// <summary>
        /// Loads the fonts once, then creates a fresh black canvas of width by height. Calling it
        /// again discards the previous drawing and Graphics.
        /// </summary>
        public void Init()
        {
            LoadFontFromResource();
            devCnx = new Bitmap(width, height);
            graphics = Graphics.FromImage(devCnx);
            // Text is drawn without anti-aliasing, so each glyph pixel is either fully the text
            // colour or left untouched.
            graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            Clear();
        }
        public void Clear()
        {
            using (SolidBrush brush = new SolidBrush(Color.Black))
                graphics.FillRectangle(brush, new Rectangle(0, 0, width, height));
        }

        /// <summary>
        /// Does not clear the canvas first, so its drawing lands on whatever is already there. If
        /// no fonts are loaded, nothing is drawn, but the current bitmap is still saved and
        /// returned. fontID is an index into the private font families.
        /// </summary>
        public Bitmap WriteLine(string text, int fontID, int fontSize, Color fontColor, Text_ALIGN align, int tempId, int sepMargin, int allMargin, int lnWidth)
        {
            this.sepMargin = sepMargin; this.allMargin = allMargin; this.lnWidth = lnWidth;

            if (privateFontCollection.Families.Length > 0)
            {
                using (Font font = new Font(privateFontCollection.Families[fontID], fontSize, FontStyle.Regular))
                {
                    // Center maps to Center, Right to Far and any other value to Near. Lines are
                    // always centred vertically in the target rectangle.
                    StringFormat format = new StringFormat() { Alignment = align == Text_ALIGN.Center ? StringAlignment.Center : align == Text_ALIGN.Right ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center };
                    Rectangle rect = new Rectangle(0, 0, width, height);
                    if (text.Contains("traffic_signal"))
                    {
                        DrawTrafficScreen(text, fontColor, tempId, font, format, rect);
                    }
                    else
                    {
                        DrawStatisticsScreen(text, fontSize, fontColor, tempId, allMargin, font, format, rect);
                    }
                }
            }
            Common.InsureFolderExisting(Path.GetDirectoryName(screenImageFilePath));
            devCnx.Save(screenImageFilePath, ImageFormat.Gif);
            return devCnx;
        }

        /// <summary>
        /// Removes the marker and splits the text into lines. For a line with digits, the label
        /// goes in one half of a row and the number in the other, and the sign is redrawn from that
        /// line's value. A line without digits shows either plain text or the option chosen by the
        /// last number. On a 128x128 canvas, the top 84 pixels hold rows 21, 37 and 25 high for the
        /// first three lines, and the bottom 44 hold the sign.
        /// </summary>
        private void DrawTrafficScreen(string text, Color fontColor, int tempId, Font fnt, StringFormat format, Rectangle tRow)
        {
            text = text.Replace("traffic_signal", "");

            // A template id outside tempLang defaults to Arabic, which means right-to-left.
            bool rtl = (tempId > -1 && tempId < tempLang.Length ? tempLang[tempId] : Text_LANG.Arabic) == Text_LANG.Arabic;

            tRow.Height = (int)(tRow.Height * 0.66);

            Rectangle trafficRect = new Rectangle(tRow.X, tRow.Y + tRow.Height, tRow.Width, (height - tRow.Height));
            // The two halves are equal: tRowNum is the left half and tRowNum2 the right half.
            // tRowTextRect spans the full width for lines without numbers.
            Rectangle tRowNum = new Rectangle(tRow.X, tRow.Y, (int)((tRow.Width * (rtl ? 0.5 : 0.5))), (int)(tRow.Height / 3d));
            Rectangle tRowNum2 = new Rectangle(tRow.X + tRowNum.Width, tRow.Y, tRow.Width - tRowNum.Width, tRowNum.Height);
            Rectangle tRowTextRect = new Rectangle(tRowNum.X, tRowNum.Y, tRow.Width, tRowNum.Height);

            string[] parts = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // With fewer than three lines nothing is drawn here, although WriteLine still saves
            // the image.
            if (parts.Length < 3)
            {
                return;
            }
            
            // Font per line index: the first line at half size, the third at 80 percent and the
            // rest at full size. Only the two scaled fonts are created here and disposed at the
            // end; the others are the caller's font.
            Font[] fonts = new Font[]
            {
                new Font(fnt.FontFamily, fnt.Size * 0.5f, fnt.Style),
                fnt,
                new Font(fnt.FontFamily, fnt.Size * 0.8f, fnt.Style),
                fnt,
                fnt,
                fnt,
                fnt,
            };
            // Row height per line index. The first three take shares of the upper area; any later
            // line gets 1 pixel.
            int[] heights = new int[] { (int)(tRow.Height * 0.25), (int)(tRow.Height * 0.45), (int)(tRow.Height * 0.3), 1, 1, 1, 1 };
            // Starts as true, so a status line that comes before any number shows the first
            // option, in red.
            bool isZero = true;
            int h = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string txt = parts[i];
                tRowTextRect.Height = tRowNum.Height = tRowNum2.Height = heights[i];
                tRowTextRect.Y = tRowNum.Y = tRowNum2.Y = tRow.Y + h;
                h += heights[i];
                Rectangle trect = tRowTextRect;
                string label = txt;
                string number = "0";

                Regex reg = new Regex(@"[0-9]+");

                Match mat = reg.Match(txt);
                if (mat.Success)
                {
                    // Every digit run is stripped from the label, but only the first is shown as
                    // the number. E.g. "Ready 060" gives label "Ready" and number "060", which
                    // parses to 60, so the sign shows go.
                    label = reg.Replace(txt, "").Trim(); number = mat.Value;

                    using (SolidBrush textBrush = new SolidBrush(fontColor))
                        graphics.DrawString(label, fonts[i], textBrush, rtl ? tRowNum2 : tRowNum, format);
                    // Numbers always use the third font family, at the caller's font size.
                    using (Font numFont = new Font(privateFontCollection.Families[2], fnt.Size, FontStyle.Regular))
                    using (SolidBrush numBrush = new SolidBrush(fontColor))
                        graphics.DrawString(number, numFont, numBrush, rtl ? tRowNum : tRowNum2, format);
                    isZero = int.Parse(number) == 0;
                    DrawTrafficSignal(graphics, trafficRect, isZero);
                }
                else
                {
                    // Matches text<first,second>: group 1 is the prefix, and groups 2 and 3 are
                    // the two options.
                    reg = new Regex(@"([^<]*)<([^,]+),([^>]+)>");
                    mat = reg.Match(label);
                    if (mat.Success)
                    {
                        string prefix = mat.Groups[1].Value.Trim();
                        // E.g. "Park is <Closed,Opened>" after a non-zero number yields "Park is
                        // Opened" in green; after a zero it yields "Park is Closed" in red.
                        string str = (string.IsNullOrEmpty(prefix) ? "" : (prefix + " ")) + mat.Groups[isZero ? 2 : 3].Value;
                        graphics.DrawString(str, fonts[i], isZero ? Brushes.Red : Brushes.Green, trect, format);
                    }
                    else
                    {
                        using (SolidBrush textBrush = new SolidBrush(fontColor))
                            graphics.DrawString(label, fonts[i], textBrush, trect, format);
                    }
                }
            }
            fonts[0].Dispose();
            fonts[2].Dispose();
        }
        /// <summary>
        /// Fills the area white and draws two symbols side by side. The right half always gets a
        /// filled disc, red when stop is true and green otherwise. The left half gets a crossed
        /// circle for stop or an arrow for go. For a 128x44 area the diameter is (int)(min(64, 44)
        /// * 0.9) = 39, placed 12 pixels from the left and 2 from the top, with the disc 64 pixels
        /// further right.
        /// </summary>
        private void DrawTrafficSignal(Graphics g, Rectangle rect, bool stop = false)
        {
            graphics.FillRectangle(Brushes.White, rect);
            int diameter = (int)(Math.Min(rect.Width * 0.5, rect.Height) * 0.9);
            int x = rect.X + (rect.Width / 2 - diameter) / 2;
            int y = rect.Y + (rect.Height - diameter) / 2;

            Rectangle signalRect1 = new Rectangle(x, y, diameter, diameter);
            Rectangle signalRect2 = new Rectangle(x + rect.Width / 2, y, diameter, diameter);

            g.FillEllipse(stop ? Brushes.Red : Brushes.Green, signalRect2);
            g.DrawEllipse(stop ? Pens.Red : Pens.Green, signalRect2);

            if(stop)
            {
                Pen p = new Pen(Color.Red, lnWidth);

                g.DrawEllipse(p, signalRect1);
                var r = signalRect1.Width * 0.5f;
                var rx = signalRect1.X + r;
                var ry = signalRect1.Y + r;
                var angle = Math.PI / 4f;
                // Both endpoints sit at 45 degrees on the circle, so the stroke runs from upper
                // right to lower left through the centre.
                var dx = r * (float)Math.Cos(angle); var dy = r * (float)Math.Sin(angle);
                PointF p1 = new System.Drawing.PointF(rx + dx, ry - dy), p2 = new System.Drawing.PointF(rx - dx, ry + dy);
                graphics.DrawLine(p, p1, p2);
                p.Dispose();
            }
            else
            {
                // Create the center point
                var center = new PointF(signalRect1.X + signalRect1.Width / 2, signalRect1.Y + signalRect1.Height / 2);
                // Diameter of the circle
                var diam = (float)signalRect1.Width;

                Pen pen = new Pen(Color.Green, 2f);
                Brush brush = new SolidBrush(Color.Green);
                var points = CalculateArrowPoints(center, diam);
                g.FillPolygon(brush, points);
                g.DrawPolygon(pen, points);
                pen.Dispose();
                brush.Dispose();
            }
        }
        /// <summary>
        /// Returns the closed outline of a left-pointing arrow inside the circle. The head spans
        /// the full diameter from the left edge to the centre; the shaft runs from the centre to
        /// the right edge and is half the diameter tall. For diameter 40 the shaft is 20 pixels
        /// tall and 20 long.
        /// </summary>
        private PointF[] CalculateArrowPoints(PointF center, float diameter)
        {
            var radius = diameter / 2f;
            var barGap = diameter / 4f;

            return new[]
            {
            new PointF(center.X - radius, center.Y),
            new PointF(center.X, center.Y - radius),
            new PointF(center.X, center.Y - barGap),
            new PointF(center.X + radius, center.Y - barGap),
            new PointF(center.X + radius, center.Y + barGap),
            new PointF(center.X, center.Y + barGap),
            new PointF(center.X, center.Y + radius),
            new PointF(center.X - radius, center.Y),
        };
        }

        /// <summary>
        /// Draws the whole text in one pass. Then, for a template id of 0 or more, it blanks and
        /// redraws the text's numbers and dash lines.
        /// </summary>
        private void DrawStatisticsScreen(string text, int fontSize, Color fontColor, int tempId, int allMargin, Font fnt, StringFormat format, Rectangle tRow)
        {
            using (SolidBrush textBrush = new SolidBrush(fontColor))
                graphics.DrawString(text, fnt, textBrush, tRow, format);
            if (tempId > -1)
            {
                AdjustNums(text, fontSize, fontColor, tempId, allMargin, fnt, format, tRow);
            }
        }

        private void AdjustNums(string text, int fontSize, Color fontColor, int tempId, int allMargin, Font fnt, StringFormat format, Rectangle rect)
        {
            // Positions come from laying out the same text, font, rectangle and format as the
            // block just drawn, so they match the pixels that will be blanked.
            numsInfo = FindNumPositions(text, rect, graphics, fnt, format);
            lnsInfo = FindHLinePosition(text, rect, graphics, fnt, format);

            SolidBrush brush = new SolidBrush(Color.Black);
            Font numFont = new Font(privateFontCollection.Families[2], fontSize, FontStyle.Regular);

            // The numbers are redrawn first, because the rule lines need the separator x that this
            // step returns.
            int sepX = AlignNums(fontColor, tempId, brush, numFont);
            DrawSolidLine(fontColor, brush, sepX);

            // English shifts the finished image right by allMargin and blanks the left strip;
            // Arabic shifts it left and blanks the right strip. E.g. allMargin 1 clears a 1-pixel
            // column.
            if (tempLang[tempId] == Text_LANG.English)
            {
                graphics.DrawImage(devCnx, new Point(allMargin, 0));
                graphics.FillRectangle(brush, new Rectangle(0, 0, allMargin, height));
            }
            else
            {
                graphics.DrawImage(devCnx, new Point(-1 * allMargin, 0));
                graphics.FillRectangle(brush, new Rectangle(width - allMargin, 0, allMargin, height));
            }
            numFont.Dispose();
            brush.Dispose();
        }

        /// <summary>
        /// For each dash run, blanks the dashes and draws a horizontal rule lnWidth thick, centred
        /// on the run's row and inset by allMargin at both ends. It also draws a vertical stroke at
        /// sepX, so the column separator continues through the rule row. E.g. width 128 and
        /// allMargin 1 give a 126-pixel rule starting at x = 1.
        /// </summary>
        private void DrawSolidLine(Color fontColor, SolidBrush brush, int sepX)
        {
            foreach (WordInfo lnInfo in lnsInfo)
            {
                Rectangle rt = lnInfo.Recangle;
                rt.Inflate(new Size(1, 1));
                graphics.FillRectangle(brush, rt);

                rt.X = allMargin;
                rt.Y = rt.Y + (rt.Height - lnWidth) / 2;
                rt.Height = lnWidth;
                rt.Width = width - (allMargin * 2);
                using (SolidBrush ruleBrush = new SolidBrush(fontColor))
                    graphics.FillRectangle(ruleBrush, rt);
                using (Pen sepPen = new Pen(fontColor, lnWidth))
                    graphics.DrawLine(sepPen, new Point(sepX, lnInfo.Recangle.Y), new Point(sepX, lnInfo.Recangle.Y + lnInfo.Recangle.Height));
            }
        }
        /// <summary>
        /// Works in two passes. The first pass grows each number's box by one pixel, blanks it and
        /// builds one shared column. The column is as wide as the widest box but grows by at least
        /// sepMargin for each number after the first: two 20-pixel numbers with sepMargin 3 give
        /// widths 22, then max(22, 25) = 25. The second pass pads each number, right-aligns it in
        /// the column and redraws it in its assigned colour beside a separator stroke. Returns the
        /// separator x.
        /// </summary>
        private int AlignNums(Color fontColor, int tempId, SolidBrush brush, Font numFont)
        {
            int maxLen = 0;
            int sepX = 0;
            Rectangle numRect = new Rectangle(0, 0, 0, 0);
            foreach (WordInfo numInfo in numsInfo)
            {
                numInfo.Recangle = Rectangle.Inflate(numInfo.Recangle, 1, 1);
                graphics.FillRectangle(brush, numInfo.Recangle);
                maxLen = Math.Max(numInfo.Word.Length, maxLen);

                numRect.Width = Math.Max(numInfo.Recangle.Width, numRect.Width + sepMargin);

                if (tempLang[tempId] == Text_LANG.Arabic)
                {
                    // The first number sets the column's left edge, and later numbers can only
                    // move it further left. The separator then sits to the right of the column.
                    numRect.X = numInfo == numsInfo[0] ? numInfo.Recangle.X : Math.Min(numInfo.Recangle.X, numRect.X);
                    sepX = numRect.X + numRect.Width + sepMargin;
                }
                else
                {
                    int maxRight = numInfo.Recangle.X + numInfo.Recangle.Width;
                    int curRight = numRect.X + numRect.Width;
                    int realRight = Math.Max(maxRight, curRight);

                    // Keeps the column's right edge at the rightmost right edge seen so far. The
                    // separator sits to the left of the column.
                    numRect.X = realRight - numRect.Width;
                    sepX = numRect.X - sepMargin;
                }
            }

            foreach (WordInfo numInfo in numsInfo)
            {
                // Pads with spaces so that shorter numbers line up, e.g. "5" becomes "  5" when
                // the longest number has 3 digits.
                string num = numInfo.Word.PadLeft(maxLen, ' ');

                SizeF textSpace = graphics.MeasureString(num, numFont);
                int textWidth = (int)Math.Ceiling(textSpace.Width);

                // Right-aligns the measured text within the column. If the text is wider than the
                // column, the cell widens and starts left of the column.
                Rectangle numCell = new Rectangle(numRect.X + (numRect.Width - textWidth), numInfo.Recangle.Y, Math.Max(numRect.Width, textWidth), numInfo.Recangle.Height);
                using (SolidBrush numBrush = new SolidBrush(numInfo.Color))
                    graphics.DrawString(num, numFont, numBrush, numCell);
                using (Pen sepPen = new Pen(fontColor, lnWidth))
                    graphics.DrawLine(sepPen, new Point(sepX, numCell.Y), new Point(sepX, numCell.Y + numCell.Height));
            }
            return sepX;
        }

        /// <summary>
        /// Finds where each dash run of the text lands when drawn in rect with this font and
        /// format. Returns the runs with rounded bounding rectangles and a colour that cycles
        /// white, light green, fuchsia.
        /// </summary>
        private List<WordInfo> FindHLinePosition(string text, Rectangle rect, Graphics graphics, Font font, StringFormat format)
        {
            Color[] rtColors = new Color[] { Color.White, Color.LightGreen, Color.Fuchsia };

            List<WordInfo> lnsInfo = GetLinesInfo(text);

            List<CharacterRange> lnsChRangs = new List<CharacterRange>();
            // GDI+ accepts at most 32 measurable character ranges per format, so any later run
            // gets no rectangle.
            for (int i = 0; i < Math.Min(lnsInfo.Count, 32); i++)
            {
                lnsChRangs.Add(new CharacterRange(lnsInfo[i].Position, lnsInfo[i].Length));
            }

            CharacterRange[] lnRanges = lnsChRangs.ToArray();
            // Replaces the measurable ranges on the caller's format object.
            format.SetMeasurableCharacterRanges(lnRanges);
            Region[] regions = graphics.MeasureCharacterRanges(text, font, rect, format);

            for (int i = 0; i < regions.Length; i++)
            {
                RectangleF rctRect = regions[i].GetBounds(graphics);

                lnsInfo[i].Region = regions[i];
                lnsInfo[i].Recangle = System.Drawing.Rectangle.Round(rctRect);
                lnsInfo[i].Color = rtColors[i % 3];
            }
            return lnsInfo;
        }

        /// <summary>
        /// Works like FindHLinePosition, but for runs of ASCII or Arabic-Indic digits. The cycling
        /// colour becomes each number's drawing colour in AlignNums.
        /// </summary>
        private List<WordInfo> FindNumPositions(string text, Rectangle rect, Graphics graphics, Font font, StringFormat format)
        {
            Color[] rtColors = new Color[] { Color.White, Color.LightGreen, Color.Fuchsia };

            List<WordInfo> numsInfo = GetNumbersInfo(text);

            List<CharacterRange> numsChRangs = new List<CharacterRange>();
            for (int i = 0; i < Math.Min(numsInfo.Count, 32); i++)
            {
                numsChRangs.Add(new CharacterRange(numsInfo[i].Position, numsInfo[i].Length));
            }

            CharacterRange[] numsRanges = numsChRangs.ToArray();
            format.SetMeasurableCharacterRanges(numsRanges);
            Region[] regions = graphics.MeasureCharacterRanges(text, font, rect, format);

            for (int i = 0; i < regions.Length; i++)
            {
                RectangleF rctRect = regions[i].GetBounds(graphics);

                numsInfo[i].Region = regions[i];
                numsInfo[i].Recangle = System.Drawing.Rectangle.Round(rctRect);
                numsInfo[i].Color = rtColors[i % 3];
            }
            return numsInfo;
        }

        /// <summary>
        /// Outlines in red the measured box of each Arabic-script or digit run, up to 32 runs.
        /// </summary>
        private void DrawRects(string text, Point startPoint, Rectangle rect, Graphics graphics, Font font, StringFormat format)
        {
            List<CharacterRange> characterRanges = new List<CharacterRange>();
            List<WordInfo> winfo = GetWordsInfo(text);

            for (int i = 0; i < Math.Min(winfo.Count, 32); i++)
            {
                characterRanges.Add(new CharacterRange(winfo[i].Position, winfo[i].Length));
            }

            CharacterRange[] ranges = characterRanges.ToArray();
            format.SetMeasurableCharacterRanges(ranges);

            foreach (Region region in graphics.MeasureCharacterRanges(text, font, rect, format))
            {
                Rectangle rctRect = Rectangle.Round(region.GetBounds(graphics));
                graphics.DrawRectangle(Pens.Red, rctRect);
            }
        }

        public static List<WordInfo> GetLinesInfo(string text)
        {
            string pattern = @"[-]+";
            return GetInfo(text, pattern);
        }
        public static List<WordInfo> GetNumbersInfo(string text)
        {
            // ASCII digits 0-9 and the Arabic-Indic digit block.
            string pattern = @"[\u0030-\u0039\u0660-\u0669]+";
            return GetInfo(text, pattern);
        }
        public static List<WordInfo> GetWordsInfo(string text)
        {
            // Characters of the Arabic block plus both digit sets.
            string pattern = @"[\u0600-\u06FF\u0030-\u0039\u0660-\u0669]+";
            return GetInfo(text, pattern);
        }

        /// <summary>
        /// Returns one entry per non-overlapping match, holding its text, start index and length.
        /// Colour and rectangles are filled in later by the measuring methods.
        /// </summary>
        public static List<WordInfo> GetInfo(string text, string pattern)
        {
            List<WordInfo> items = new List<WordInfo>();
            foreach (Match match in Regex.Matches(text, pattern))
            {
                items.Add(new WordInfo
                {
                    Word = match.Value,
                    Position = match.Index,
                    Length = match.Length
                });
            }
            return items;
        }
        /// <summary>
        /// Loads only when the collection is empty, so repeated Init calls do not add duplicates.
        /// fontID and the fixed index 2 refer to positions in Families.
        /// </summary>
        private void LoadFontFromResource()
        {
            if (privateFontCollection.Families.Count() <= 0)
            {
                AddFont(Resources.BERNHC);
                AddFont(Resources.ae_AlBattar);
                AddFont(Resources.AdvertisingBold);
            }
        }

        /// <summary>
        /// Copies the font bytes into unmanaged memory for AddMemoryFont and frees that buffer
        /// afterwards. Any failure is rethrown as a plain Exception that carries the original
        /// message.
        /// </summary>
        private void AddFont(byte[] fontData)
        {
            try
            {
                IntPtr pointerFont = Marshal.AllocCoTaskMem(fontData.Length);
                Marshal.Copy(fontData, 0, pointerFont, fontData.Length);
                privateFontCollection.AddMemoryFont(pointerFont, fontData.Length);
                Marshal.FreeCoTaskMem(pointerFont);
            }
            catch (Exception ex)
            {
                throw new Exception("Error loading font: " + ex.Message);
            }
        }
        /// <summary>
        /// Records whether this image belongs to an agent; for agents the output path becomes the
        /// agent screen folder plus screenID.gif. Paths set earlier by Init use the client folders,
        /// so Who must run after Init to redirect them, and a later Init recomputes the path from
        /// the stored flag.
        /// </summary>
        public void Who(bool isAgent, D16ScreenInfo info)
        {
            this.isAgent = isAgent;
            if (isAgent)
            {
                DefineGifFileName(info.screenID + ".gif");
            }
        }
    }

    /// <summary>
    /// One regex match in the drawn text: its characters and offset, plus the region, rounded
    /// rectangle and colour filled in after measurement.
    /// </summary>
    public class WordInfo
    {
        public string Word { get; set; }
        public int Position { get; set; }
        public int Length { get; set; }
        public Color Color { get; set; }

        public Region Region { get; set; }
        public Rectangle Recangle { get; set; }

    }
}
