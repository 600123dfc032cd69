/*
 * Turns receipt content into raw ESC/POS byte streams and sends them to a Windows printer queue.
 * Images are reduced to one-bit dots by a luminance threshold and packed into 24-dot-high
 * bit-image bands, followed by a drawer pulse and a cut. Tickets carry centred code page 1256 text
 * and a QR code built from the ticket id. FormatRtlArbBytes reorders mixed right-to-left and
 * left-to-right text into the left-to-right visual order the printer lays out. Both document
 * builders start with the ESC @ reset, and Print hands the finished buffer to the spooler as RAW
 * data.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System;
using System.Configuration;
using System.Collections;

namespace KP352Printer
{
    public class Printer
    {
        /// <summary>
        /// Maps the KP352PRINTER_PORT_NAME app setting to a port number. The value is upper-cased
        /// and trimmed, so " com2 " gives 2. COM1, COM2 and COM3 map to 1, 2 and 3, and a missing
        /// setting or any other name falls back to 1.
        /// </summary>
        public static byte KP352Port
        {
            get {
                var portName = ConfigurationManager.AppSettings["KP352PRINTER_PORT_NAME"] ?? "";
                byte port = 1;
                if (portName.ToUpper().Trim().Equals("COM1")) {
                    port = 1;
                } else if (portName.ToUpper().Trim().Equals("COM2")) { 
                    port = 2;
                } else if (portName.ToUpper().Trim().Equals("COM3")) {
                    port = 3;
                } 
                return port;  
            }
        }

        /// <summary>
        /// Chains to the two-argument constructor with a fixed share name and image path; the
        /// PrintInvoice overloads overwrite printerName with the name they are given.
        /// </summary>
        public Printer() 
            : this("\\\\FENLATEC-ELITEBOOK\\KPOS Printer","C:\\Projects\\Northwind\\PMS\\DOCs\\PMS\\KP-532 Printer\\TicketTemplate.png") 
        { }
        string printerName = "";
        string imgFileName = "";
        public Printer(string printerName, string imagePath)
        {
            this.printerName = printerName;
            this.imgFileName = imagePath;
        }

        /// <summary>
        /// Returns without printing when the path is empty or names no existing file. Otherwise it
        /// loads the file, builds the invoice stream and sends it, so a spooler failure surfaces as
        /// the Win32Exception thrown by Print.
        /// </summary>
        public void PrintInvoice(string printerName,string invImgPath)
        {
            if (string.IsNullOrEmpty(invImgPath) || (!File.Exists(invImgPath))) {
                return;
            }
            this.printerName = printerName;
            this.Print(printerName, this.GetCashierInvoice(invImgPath, null));
        }
        /// <summary>
        /// Returns on a null image. The image is cast to Bitmap and disposed while it is converted,
        /// so the caller must not use it afterwards, and an image that is not a Bitmap throws
        /// InvalidCastException.
        /// </summary>
        public void PrintInvoice(string printerName, System.Drawing.Image img)
        {
            if(img == null) {
                return;
            }
            this.printerName = printerName;
            this.Print(printerName, this.GetCashierInvoice(null, img));
        }
        /// <summary>
        /// Writes reset, image, drawer pulse and cut in that order. A non-empty path takes
        /// precedence over img; with neither, only the reset, pulse and cut are emitted.
        /// </summary>
        public byte[] GetCashierInvoice(string invImPath, System.Drawing.Image img)
        {
            using (MemoryStream ms = new MemoryStream()) {
                using (BinaryWriter bw = new BinaryWriter(ms)) {
                    bw.Write((Byte)0x1B);
                    // BinaryWriter encodes chars as UTF-8 by default, so each char below 128
                    // written here becomes exactly one byte, completing ESC @ (printer reset).
                    bw.Write((Char)0x40);

                    if (!string.IsNullOrEmpty(invImPath)) {
                        this.RenderImage(bw, invImPath);
                    } else if(img != null) {
                        this.RenderImage(bw, img);
                    }

                    // ESC p 0 50 250 is the ESC/POS pulse command, commonly used to open a cash
                    // drawer: pin 0, with on and off times of 50 and 250 in the printer's timing
                    // unit.
                    bw.Write((Byte)0x1B);
                    bw.Write((Char)'p');
                    bw.Write((byte)0);
                    bw.Write((byte)50);
                    bw.Write((byte)250);
                    // GS V 66 3 feeds the paper by 3 units and then cuts. ToArray is read only
                    // after Flush, so every buffered byte is in the stream.
                    bw.Write((byte)0x1D);
                    bw.Write((Char)'V');
                    bw.Write((byte)66);
                    bw.Write((byte)3);
                    bw.Flush();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds a ticket: reset, then the text and QR block from RenderQRcode, then the same
        /// feed-and-cut command as the invoice, with no drawer pulse.
        /// </summary>
        internal byte[] GetTicket(string ticketID, string companyName,
                    string subName, string dateTime, string note, string url)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write((Byte)0x1B);
                    bw.Write((Char)0x40);
                    this.RenderQRcode(bw, ticketID, companyName, subName, dateTime, note,url);
                    bw.Write((Byte)0x1D);
                    bw.Write((Char)'V');
                    bw.Write((byte)66);
                    bw.Write((byte)3);
                    bw.Flush();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Loads the file with Image.FromFile; the loaded image is disposed by the overload it is
        /// passed to.
        /// </summary>
        BitmapData GetBitmapData(string imgFileName)
        {
            return this.GetBitmapData(Image.FromFile(imgFileName));
        }

        /// <summary>
        /// Produces a row-major dot array with index y * Width + x, where true means print.
        /// Luminance uses weights 0.3, 0.59 and 0.11, and a pixel prints only when its luminance
        /// falls below 127. Pure red (255,0,0) gives 76 and prints, while mid grey (128,128,128)
        /// gives 128 and stays blank. The using block disposes the passed image.
        /// </summary>
        BitmapData GetBitmapData(System.Drawing.Image img)
        {
            using (var bitmap = (Bitmap)img)
            {
                int threshold = 127;
                int index = 0;
                BitArray dots = new BitArray(bitmap.Width * bitmap.Height);

                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        Color color = bitmap.GetPixel(x, y);
                        int luminance = (int)(color.R * 0.3 + color.G * 0.59 + color.B * 0.11);
                        dots[index] = (luminance < threshold);
                        index++;
                    }
                }

                return new BitmapData()
                {
                    Dots = dots,
                    Height = bitmap.Height,
                    Width = bitmap.Width
                };
            }
        }

        /// <summary>
        /// Writes test rows for bit images. After setting line spacing to 30 with ESC 3, each case
        /// prints a label and a five-column ESC * mode-0 (8-dot) image. BinaryWriter.Write(string)
        /// prefixes each label with its length, so the printer receives a byte 6 before CASE 1.
        /// </summary>
        void RenderCases(BinaryWriter bw)
        {
            //line space
            bw.Write((Byte)0x1B);
            bw.Write((Char)'3');
            bw.Write((byte)30);
            //shorthand vertical space=3way
            bw.Write((byte)10);
            //cases
            bw.Write("CASE 1");
            bw.Write((byte)10);
            bw.Write((Byte)0x1B);
            bw.Write((Char)'*');                 //command
            bw.Write((byte)0);
            bw.Write((byte)(5));                 //width

            // This is nH = 0, followed by one byte per column with the top dot in bit 7. The
            // values 128, 64, 32, 16, 8 step down one dot per column, drawing a diagonal that
            // falls to the right.
            bw.Write((byte)0);
            bw.Write((byte)128);
            bw.Write((byte)64);
            bw.Write((byte)32);
            bw.Write((byte)16);
            bw.Write((byte)8);
            bw.Write((byte)10);

            //cases
            bw.Write("CASE 2");
            bw.Write((byte)10);
            bw.Write((Byte)0x1B);
            bw.Write((Char)'*');                 //command
            bw.Write((byte)0);
            bw.Write((byte)(5));                 //width
            // Here the columns 1, 2, 4, 8, 16 start at the bottom dot and climb, mirroring CASE 1;
            // two line feeds follow.
            bw.Write((byte)0);
            bw.Write((byte)1);
            bw.Write((byte)2);
            bw.Write((byte)4);
            bw.Write((byte)8);
            bw.Write((byte)16);
            bw.Write((byte)10);
            bw.Write((byte)10);
            //cases
            bw.Write("CASE 3");
            bw.Write((byte)10);
        }

        void RenderImage(BinaryWriter bw, System.Drawing.Image img)
        {
            var data = this.GetBitmapData(img);
            this.RenderImage(bw, data);
        }

        void RenderImage(BinaryWriter bw, string imgFileName)
        {
            var data = this.GetBitmapData(imgFileName);
            this.RenderImage(bw, data);
        }
        /// <summary>
        /// Prints the dots in bands 24 rows tall, ceil(Height / 24) of them, so 30 rows give two
        /// bands. Line spacing is set to 24 first so that each band's line feed moves exactly one
        /// band height and the bands join without gaps.
        /// </summary>
        void RenderImage(BinaryWriter bw, BitmapData data)
        {
            BitArray dots = data.Dots;
            // BitConverter returns the width's bytes in machine order. On little-endian Windows,
            // width[0] and width[1] are the low and high bytes that ESC * expects, so a width of
            // 384 gives 128 and 1.
            byte[] width = System.BitConverter.GetBytes(data.Width);

            //reset line spacing to 24 dots
            bw.Write((Byte)0x1B);
            bw.Write((Char)'3');
            bw.Write((byte)24);

            int offset = 0;

            while (offset < data.Height)
            {
                bw.Write((Byte)0x1B);
                bw.Write((Char)'*');         // bit-image mode
                bw.Write((Byte)33);          // 24-dot double-density
                bw.Write(width[0]);  // width low byte
                bw.Write(width[1]);  // width high byte

                // For each column, three bytes carry 24 vertical dots from top to bottom, with the
                // upper dot of each byte in bit 7.
                for (int x = 0; x < data.Width; ++x)
                {
                    for (int k = 0; k < 3; ++k)
                    {
                        byte slice = 0;
                        for (int b = 0; b < 8; ++b)
                        {
                            // Because offset is always a multiple of 24, this equals offset + 8k +
                            // b; for offset 24, k 2 and b 5 it gives row 45.
                            int y = (((offset / 8) + k) * 8) + b;
                            // Calculate the location of the pixel we want in the bit array.
                            // It'll be at (y * width) + x.
                            int i = (y * data.Width) + x;

                            // If the image is shorter than 24 dots, pad with zero.
                            bool v = false;
                            if (i < dots.Length)
                            {
                                v = dots[i];
                            }
                            slice |= (byte)((v ? 1 : 0) << (7 - b));
                        }
                        bw.Write(slice);
                    }
                }
                // Moves to the next 24 rows; the following line feed prints the finished band.
                offset += 24;
                bw.Write((Byte)10);
            }

            /*
               Restore the line spacing to the default of 30 dots.
             */
            bw.Write((Byte)27);
            bw.Write((Char)'3');
            bw.Write((byte)30);
        }

        /// <summary>
        /// Sends the bytes to the named Windows queue as one RAW document, so the spooler passes
        /// the ESC/POS commands through unchanged. The calls run in the order OpenPrinter,
        /// StartDocPrinter, StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter,
        /// ClosePrinter. A failed open throws at once, since there is no handle to close. The
        /// parameterless Win32Exception takes the last Win32 error code.
        /// </summary>
        void Print(string printerName, byte[] document)
        {
            NativeMethods.DOC_INFO_1 printInfo = new NativeMethods.DOC_INFO_1();
            printInfo.pDataType = "RAW";
            printInfo.pDocName = "Bit Image Test";
            IntPtr hPrinter = new System.IntPtr(0);
            // A failed start is thrown only after the buffer and the printer handle are released.
            System.ComponentModel.Win32Exception error = null;
            //This line opens a handle to the printer and allows you to call other printing API functions.
            if (NativeMethods.OpenPrinter(printerName.Normalize(), out hPrinter, System.IntPtr.Zero))
            {
                //This line begins the print document.
                if (NativeMethods.StartDocPrinter(hPrinter, 1, printInfo))
                {
                    int bytesWritten;

                    // The document is copied to unmanaged memory because WritePrinter takes a
                    // pointer; the buffer is freed whether or not the page started.
                    IntPtr pUnmanagedBytes = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(document.Length);
                    System.Runtime.InteropServices.Marshal.Copy(document, 0, pUnmanagedBytes, document.Length);
                    if (NativeMethods.StartPagePrinter(hPrinter))
                    {
                        // Write your bytes.
                        NativeMethods.WritePrinter(hPrinter, pUnmanagedBytes, document.Length, out bytesWritten);
                        NativeMethods.EndPagePrinter(hPrinter);
                    }
                    else
                        error = new System.ComponentModel.Win32Exception();

                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pUnmanagedBytes);

                    NativeMethods.EndDocPrinter(hPrinter);
                }
                else
                    error = new System.ComponentModel.Win32Exception();

                NativeMethods.ClosePrinter(hPrinter);
                if (error != null)
                    throw error;
            }
            else
                throw new System.ComponentModel.Win32Exception();
        }

        /// <summary>
        /// Emits the ticket body. Text is encoded with code page 1256, one byte per character. Only
        /// subName goes through FormatRtlArbBytes; companyName, dateTime, note and url are sent in
        /// logical order. A null argument makes GetBytes or the length read throw.
        /// </summary>
        public void RenderQRcode(BinaryWriter bw, string ticketID, string companyName,
                    string subName, string dateTime, string note, string url)
        {
            // ESC 3 18 sets line spacing to 18 dots for the header.
            bw.Write(new[] { (byte)0x1B, (byte)0x33, (byte)0x12 });
            bw.Write(new[] { (byte)0x1B, (byte)0x61, (byte)0x01 }); // center align
            bw.Write(new[] { (byte)0x1D, (byte)0x21, (byte)0x11 }); // letter 2x2
            bw.Write(System.Text.Encoding.GetEncoding(1256).GetBytes(companyName));
            bw.Write((byte)0x0A);
            bw.Write(new[] { (byte)0x1D, (byte)0x21, (byte)0x00 }); // reset font size
            bw.Write(this.FormatRtlArbBytes(subName));
            bw.Write((byte)0x0A);
            // ESC 2 returns to the default line spacing.
            bw.Write(new[] { (byte)0x1B, (byte)0x32 });
            bw.Write(new[] { (byte)0x1D, (byte)0x21, (byte)0x00 }); // reset font size
            bw.Write(new[] { (byte)0x1B, (byte)'J', (byte)4 }); // feed paper
            bw.Write(System.Text.Encoding.GetEncoding(1256).GetBytes(dateTime));
            bw.Write((byte)0x0A);
            // GS ( k function 0x41 with an n1 of 50 selects QR model 2.
            byte[]
                modelCommand = new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 50, 0x00 };// QR Code: Select the model
            byte[]
                sizeCommand = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x07 };// QR Code: Set the size of module — input ascii code 7 as cell size

            // The value 0x31 selects error correction level M.
            byte[]
                errorCommand = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 };// QR Code: Select the error correction level
            // pL and pH count the data bytes plus the three bytes 0x31, 0x50, 0x30. A 5-character
            // id gives 8 and 0, and 300 characters give 303, sent as low 47 and high 1. The
            // character count equals the byte count because code page 1256 writes one byte per
            // character.
            int l = ticketID.Length + 3;
            byte
                sizeHigh = (byte)(l / 256);
            byte
                sizeLow = (byte)(l % 256);
            byte[]
                storeCommand = new byte[] { 0x1D, 0x28, 0x6B, sizeLow, sizeHigh, 0x31, 0x50, 0x30 };// store the data in the symbol storage area
            byte[]
                printCommand = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 };// print the symbol data in the symbol storage area
            // The order matters: model, size and error level precede the store header, the ticket
            // bytes must follow that header directly, and only then does the print command render
            // the symbol.
            bw.Write(modelCommand);
            bw.Write(sizeCommand);
            bw.Write(errorCommand);
            bw.Write(storeCommand);
            bw.Write(System.Text.Encoding.GetEncoding(1256).GetBytes(ticketID));
            bw.Write(printCommand);
            bw.Write(new[] { (byte)0x1D, (byte)0x21, (byte)0x00 });
            bw.Write(new[] { (byte)0x1B, (byte)'J', (byte)4 }); // feed paper
            bw.Write(System.Text.Encoding.GetEncoding(1256).GetBytes(note));
            bw.Write((byte)0x0A);
            bw.Write(System.Text.Encoding.GetEncoding(1256).GetBytes(url));
            // ESC d 3 prints the buffered url line and feeds three lines.
            bw.Write(new[] { (byte)0x1B, (byte)0x64, (byte)0x03 });
        }

        /**
         * This method drop the RTL letters to LTR cceptual and kepp the ending with spaces
         * as it was in the beginning  
         */
        public byte[] FormatRtlArbBytes(string subName)
        {
            // Splits the line into alternating runs of right-to-left bytes (above 127) and
            // left-to-right bytes (all other non-neutral bytes), with neutral bytes joining
            // whichever run is open. Each run is placed at the mirror of its source position,
            // length - (runEnd + 1), so run order is reversed across the line. Right-to-left runs
            // are also reversed internally, while left-to-right runs keep their order. Example: a,
            // b, space, then non-neutral high bytes X and Y become Y, X, a, b, space. An empty
            // string returns an empty array.
            var length = subName.Length;
            // dist is sized from the character count, so this relies on code page 1256 giving one
            // byte per character.
            byte[] bytes = System.Text.Encoding.GetEncoding(1256).GetBytes(subName);
            //created only to fill in the correct position of chars in the dist array
            byte[] dist = new byte[length];
            Func<byte, bool> isRtlArb = (byte ch) =>
            {
                return ch > 127;
            };
            Func<byte, byte> toRtlArb = (byte ch) =>
            {
                // Byte 223 is swapped for 152 before placement; every other byte is unchanged.
                return ch == 223 ? (byte)152 : ch;
            };
            Func<byte, bool> isNeutral = (byte ch) =>
            {
                // Bytes in these ranges are neutral: they never switch direction and stay inside
                // the current run.
                return PMS105CL.Common.between(ch, 32L, 47L) ||
                    PMS105CL.Common.between(ch, 58L, 64L) ||
                    PMS105CL.Common.between(ch, 91L, 96L) ||
                    PMS105CL.Common.between(ch, 123L, 169L) ||
                    PMS105CL.Common.between(ch, 171L, 191L) ||
                    PMS105CL.Common.between(ch, 224L, 226L) ||
                    PMS105CL.Common.between(ch, 231L, 235L) ||
                    PMS105CL.Common.between(ch, 238L, 239L) ||
                    PMS105CL.Common.between(ch, 244L, 244L) ||
                    PMS105CL.Common.between(ch, 247L, 247L) ||
                    PMS105CL.Common.between(ch, 249L, 249L) ||
                    PMS105CL.Common.between(ch, 251L, 254L);
            };
            // A runEnd of -1 means nothing is pending. The scan starts in ENG context, so a
            // leading digit or Latin letter opens a left-to-right run without any flush.
            int runStart = 0;
            int runEnd = -1;
            CONTEXT curContext = CONTEXT.ENG;
            for (int i = 0; i < length; i++)
            {
                if (isNeutral(bytes[i]))
                {
                    runEnd = i;
                    continue;
                }
                if (isRtlArb(bytes[i]))
                {
                    bytes[i] = toRtlArb(bytes[i]);
                    if (curContext == CONTEXT.ENG)
                    {
                        // The direction changed from ENG, so the pending run is copied forward
                        // into its mirrored slot and a new run starts at i.
                        if (runStart >= 0 && runEnd >= 0)
                        {
                            Copy(ref bytes, runStart, runEnd,
                                    ref dist, length - (runEnd + 1));
                            runStart = i;
                            runEnd = -1;
                        }
                    }
                    if (runStart < 0)
                    {
                        runStart = i;
                    }
                    runEnd = i;
                    curContext = CONTEXT.ARB;

                }
                else
                {

                    if (curContext == CONTEXT.ARB)
                    {
                        // This mirrors the ENG case: an ARB run is written reversed when a
                        // left-to-right byte follows it.
                        if (runStart >= 0 && runEnd >= 0)
                        {
                            CopyReverse(ref bytes, runStart, runEnd,
                                    ref dist, length - (runEnd + 1));
                            runStart = i;
                            runEnd = -1;
                        }
                    }
                    if (runStart < 0)
                    {
                        runStart = i;
                    }
                    runEnd = i;
                    curContext = CONTEXT.ENG;
                }
            }
            // Flushes the last run. Every branch of the loop sets runEnd to i, so this run ends at
            // length - 1 and lands at index 0 of dist.
            if (runStart >= 0 && runEnd >= 0)
            {
                if (curContext == CONTEXT.ENG)
                {
                    Copy(ref bytes, runStart, runEnd,
                            ref dist, length - (runEnd + 1));
                }
                else
                {
                    CopyReverse(ref bytes, runStart, runEnd,
                                    ref dist, length - (runEnd + 1));
                }
            }

            return dist;
        }
        /// <summary>
        /// Direction of the run being collected.
        /// </summary>
        enum CONTEXT
        {
            ENG, ARB
        }
        /// <summary>
        /// Copies src[srcFrom..srcTo] in order into dist starting at distIndex; for src 0..2 and
        /// distIndex 2, dist[2..4] receives src[0..2].
        /// </summary>
        void Copy(ref byte[] src, int srcFrom, int srcTo, ref byte[] dist, int distIndex)
        {
            for (int i = srcFrom; i <= srcTo; i++)
            {
                dist[distIndex + i - srcFrom] = src[i];
            }
        }
        /// <summary>
        /// Writes the same range backwards: for src 3..4 and distIndex 0, src[3] goes to dist[1]
        /// and src[4] to dist[0].
        /// </summary>
        void CopyReverse(ref byte[] src, int srcFrom, int srcTo, ref byte[] dist, int distIndex)
        {
            var length = srcTo - srcFrom + 1;
            var lastIndexInDist = distIndex + length - 1;
            for (int i = srcFrom; i <= srcTo; i++)
            {
                dist[lastIndexInDist - (i - srcFrom)] = src[i];
            }
        }
    }
}
