using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.XPath;

namespace PMS105CL
{
    /// <summary>
    /// Shared static state and helpers used by both the client and the agent. The static
    /// constructor fills in every path field before any member is used.
    /// </summary>
    public class Common
    {


        /// <summary>
        /// Windows time zone id. PMS_To_UTC_UnixTimeSeconds and PMS_LocalTimeFromUnix apply their
        /// hour adjustment only while this stays exactly "Egypt Standard Time".
        /// </summary>
        public static string LocalTimeZone = "Egypt Standard Time";



        public static string[] REASONS = { " ", "مبيت", "مفقود" };
        public static uint ENTER_EXIT_ALLOWANCE = 10;
        public static uint FIRST_HOUR_PRICE = 10;
        public static uint HOUR_PRICE = 5;



        public static string currentDirectory = "";
        public static string agentDBFolderPath = "";
        public static string agentLogFolderPath = "";
        public static string agentPlateFolderPath = "";
        public static string agentScreenFolderPath = "";
        public static string agentScreenFilePath = "";
        public static string agentConfigsFilePath = "";
        public static string agentTariffFilePath = "";


        public static string clientLogFolderPath = "";
        public static string clientPlateFolderPath = "";
        public static string clientScreenFolderPath = "";
        public static string clientConfigFolderPath = "";
        public static string clientScreenFilePath = "";
        public static string clientPrinterFilePath = "";
        public static string clientConfigsFilePath = "";
        public static string clientTariffFilePath = "";

        public static string screenFileName = "d16screen.gif";
        public static string printerFileName = "xp-80c.png";


        /// <summary>
        /// Agent paths sit next to the executing assembly and are only computed. Client paths live
        /// under the user's roaming AppData, and their folders are also created.
        /// </summary>
        static Common()
        {
            string location = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // This runs before the client setup, so both path sets are ready by the time any
            // static member is read.
            SetAgentFolder(Path.GetDirectoryName(location));

            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            SetClientFolder(appDataFolder);
        }

        /// <summary>
        /// Public so the agent can be pointed at another base folder. It only fills in path strings
        /// and creates no folders.
        /// </summary>
        public static void SetAgentFolder(string directory)
        {
            currentDirectory = directory;
            agentDBFolderPath = Path.Combine(directory, "Database");
            agentLogFolderPath = Path.Combine(directory, "Log");
            agentPlateFolderPath = Path.Combine(directory, "Plates");
            agentScreenFolderPath = Path.Combine(directory, "Screen");
            // The screen file is combined after agentScreenFolderPath is set, so the order of
            // these two lines matters.
            agentScreenFilePath = Path.Combine(agentScreenFolderPath, screenFileName);
            agentConfigsFilePath = Path.Combine(directory, "agent_configs.json");
            agentTariffFilePath = Path.Combine(directory, "tariff.json");
        }

        /// <summary>
        /// All client folders share one "pms_client_data" root. The printer image is kept in the
        /// Screen folder, not in a folder of its own.
        /// </summary>
        private static void SetClientFolder(string appDataFolder)
        {
            string mainFolder = Path.Combine(appDataFolder, "pms_client_data");
            clientLogFolderPath = Path.Combine(mainFolder, "Log");
            clientPlateFolderPath = Path.Combine(mainFolder, "Plates");
            clientScreenFolderPath = Path.Combine(mainFolder, "Screen");
            clientConfigFolderPath = Path.Combine(mainFolder, "Config");
            clientScreenFilePath = Path.Combine(clientScreenFolderPath, screenFileName);
            clientPrinterFilePath = Path.Combine(clientScreenFolderPath, printerFileName);
            clientConfigsFilePath = Path.Combine(clientConfigFolderPath, "client_configs.json");
            clientTariffFilePath = Path.Combine(clientConfigFolderPath, "tariff.json");

            // Only the client folders are created. If one of these throws from inside the static
            // constructor, the Common type cannot be initialized.
            InsureFolderExisting(clientLogFolderPath);
            InsureFolderExisting(clientPlateFolderPath);
            InsureFolderExisting(clientScreenFolderPath);
            InsureFolderExisting(clientConfigFolderPath);
        }

        /// <summary>
        /// Only IOException is swallowed, so a folder that could not be created goes unnoticed by
        /// the caller. Other exceptions, such as UnauthorizedAccessException, still propagate.
        /// </summary>
        public static void InsureFolderExisting(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (IOException)
                {

                }
            }
        }

        public static String ImageToAscii(Image img)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // RawFormat keeps the image's encoded format (for example GIF or PNG) instead of
                // re-encoding as bitmap.
                img.Save(ms, img.RawFormat);
                return Encoding.ASCII.GetString(ms.ToArray());
            }
        }

        public static byte[] ImageToByteArray(Image imageIn)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                imageIn.Save(ms, imageIn.RawFormat);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes the bytes, then redraws the image onto a new Bitmap of the same size in the
        /// requested pixel format.
        /// </summary>
        public static Image byteArrayToImage(byte[] byteArrayIn, PixelFormat format)
        {
            Bitmap imgIn = (Bitmap)System.Drawing.Image.FromStream(new MemoryStream(byteArrayIn));

            Bitmap bitmap = new Bitmap(imgIn.Width, imgIn.Height, format);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.DrawImage(imgIn, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }

            return bitmap;
        }

        public static Image asciiToImage(String ascii,PixelFormat format)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(ascii);

            return Image.FromStream(new MemoryStream(bytes));
        }





        /// <summary>
        /// Treats DST as the span from the last Friday of April to the last Thursday of October of
        /// the current UTC year. Both bounds are midnight, so the Thursday itself counts only at
        /// exactly 00:00.
        /// </summary>
        public static bool IsDaylightSavingTime()
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime dstStart = new DateTime(utcNow.Year, 4, 1);
            DateTime dstEnd = new DateTime(utcNow.Year, 10, 1);

            DateTime dstStartLastFriday = GetLastWeekdayOfMonth(dstStart, DayOfWeek.Friday);
            DateTime dstEndLastThursday = GetLastWeekdayOfMonth(dstEnd, DayOfWeek.Thursday);

            TimeZoneInfo cairoTimeZone;
            try
            {
                cairoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Egypt Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                // If the Egypt zone is missing, the check falls back to the machine's own zone.
                cairoTimeZone = TimeZoneInfo.Local;
            }

            DateTime cairoTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, cairoTimeZone);

            return cairoTime >= dstStartLastFriday && cairoTime <= dstEndLastThursday;
        }

        // Helper method to find the last occurrence of a specific weekday in a month
        private static DateTime GetLastWeekdayOfMonth(DateTime baseDate, DayOfWeek targetDay)
        {
            // Steps back from the month's last day. It stops within at most six iterations.
            DateTime lastDayOfMonth = new DateTime(baseDate.Year, baseDate.Month, DateTime.DaysInMonth(baseDate.Year, baseDate.Month));

            while (lastDayOfMonth.DayOfWeek != targetDay)
            {
                lastDayOfMonth = lastDayOfMonth.AddDays(-1);
            }

            return lastDayOfMonth;
        }



        public static DateTime PMS_LocalTime(DateTime utcTime)
        {
            // Treats the input as UTC whatever its Kind, so passing a Local value shifts it a
            // second time.
            utcTime = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);

            TimeZoneInfo localTimeZone;

            try
            {
                localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(LocalTimeZone);
            }
            catch (TimeZoneNotFoundException)
            {
                SimpleLog.Log($"Time zone '{LocalTimeZone}' not found. Using system default.");
                localTimeZone = TimeZoneInfo.Local;
            }

            DateTime localTime = TimeZoneInfo.ConvertTime(utcTime, localTimeZone);

            // The result is marked Local even though it holds site time, not the machine's time.
            return DateTime.SpecifyKind(localTime, DateTimeKind.Local);
        }

        public static Int64 PMS_To_UTC_UnixTimeSeconds(DateTime utcTime)
        {

            DateTime localTime = PMS_LocalTime(utcTime);

            bool isDst = IsDaylightSavingTime();

            if (LocalTimeZone.Equals("Egypt Standard Time"))
            {
                // With DST on, this fires when the converted hour equals UTC+2; with DST off, when
                // it equals the UTC hour. The input is then moved back one hour and converted
                // again.
                if (localTime.Hour == utcTime.AddHours(isDst ? 2 : 0).Hour)
                {
                    long hourCorrection = 1;

                    utcTime = utcTime.AddHours(-hourCorrection);



                    localTime = PMS_LocalTime(utcTime);
                }
            }
            // A Local-kind DateTime makes DateTimeOffset use the machine's offset, not the site
            // zone's offset.
            return new DateTimeOffset(localTime).ToUnixTimeSeconds();
        }

        public static DateTime PMS_LocalTimeFromUnix(Int64 unixTime)
        {

            DateTimeOffset offset = DateTimeOffset.FromUnixTimeSeconds(unixTime);

            TimeZoneInfo localTimeZone;
            try
            {
                localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(LocalTimeZone);
            }
            catch (TimeZoneNotFoundException)
            {

                Console.WriteLine($"Time zone '{LocalTimeZone}' not found. Using system default.");
                localTimeZone = TimeZoneInfo.Local;
            }

            DateTime localTime = TimeZoneInfo.ConvertTime(offset.UtcDateTime, localTimeZone);
            bool isDst = IsDaylightSavingTime();

            if (LocalTimeZone.Equals("Egypt Standard Time"))
            {
                // This uses the same hour test as the conversion to Unix seconds, but here one
                // hour is added to the local result instead.
                if (localTime.Hour == offset.UtcDateTime.AddHours(isDst ? 2 : 0).Hour)
                {
                    localTime = localTime.AddHours(1);
                }
            }


            return DateTime.SpecifyKind(localTime, DateTimeKind.Local);
        }


        /// <summary>
        /// Holds the last value handed out by identifier(DateTime), so two calls in a row that land
        /// on the same value do not return it twice.
        /// </summary>
        static UInt32 lastIdentifier = 0;
        public static UInt32 identifier() => identifier(DateTime.Now);

        public static UInt32 identifier_after(Int32 days) => identifier_after(DateTime.Now, days);

        public static UInt32 identifier_before(Int32 days) => identifier_before(DateTime.Now, days);

        public static Int64 identifier_in_sec() => identifier_in_sec(DateTime.Now);




        /// <summary>
        /// The identifier counts tenths of a minute since RefrenceTime, plus the current second /
        /// 10 (0..5). For example, 100 minutes after the reference at second 37 gives 1000 + 3 =
        /// 1003.
        /// </summary>
        public static UInt32 identifier(DateTime dt)
        {
            TimeSpan span = dt - RefrenceTime;





            // The seconds term reads DateTime.Now even when dt is another time. A dt before
            // RefrenceTime gives a negative value before this cast.
            UInt32 id = (UInt32)(span.TotalMinutes * 10 + DateTime.Now.Second / 10);
            // A repeated value is bumped by one unit, which is one tenth of a minute.
            id = id == lastIdentifier ? id + 1 : id;
            lastIdentifier = id;
            return id;
        }




        /// <summary>
        /// The same encoding as identifier(DateTime) shifted by days, but it neither reads nor
        /// updates lastIdentifier.
        /// </summary>
        public static UInt32 identifier_after(DateTime dt, Int32 days)
        {
            return (UInt32)((dt.AddDays(days) - RefrenceTime).TotalMinutes * 10 + DateTime.Now.Second / 10);

        }

        public static UInt32 identifier_before(DateTime dt, Int32 days)
        {
            return (UInt32)((dt.Subtract(new TimeSpan(days, 0, 0, 0)) - RefrenceTime).TotalMinutes * 10 + DateTime.Now.Second / 10);

        }



        /// <summary>
        /// 600 identifier units make one hour. For example, an id 930 units ago gives 1 hour with a
        /// remainder of 330, and an extra hour is added when the remainder exceeds
        /// Tariff.AllowanceFreeMin. The remainder is in tenths of a minute.
        /// </summary>
        public static UInt32 hours(UInt32 id)
        {
            // identifier() is called twice here, and each call can update lastIdentifier.
            UInt32 hours = (identifier() - id) / 600;
            UInt32 minutes = (identifier() - id) % 600;
            return hours + (minutes > Tariff.AllowanceFreeMin ? (UInt32)1 : 0);
        }



        /// <summary>
        /// Drops the tenths and converts to seconds. For example, 1003 becomes 100 * 60 = 6000.
        /// </summary>
        public static Int64 identifier_in_sec(DateTime dt) => (identifier(dt) / 10) * 60;




        /// <summary>
        /// Epoch for every identifier. Changing it changes the meaning of all stored identifiers.
        /// </summary>
        public static DateTime RefrenceTime => new DateTime(2023, 9, 10);
        public static DateTime datetime_from_identifier(UInt32 id)
        {
            // Integer division drops the sub-minute part. For example, id 1234 gives 123 * 60 =
            // 7380 seconds.
            return RefrenceTime.AddSeconds(id / 10 * 60);
        }

        public static DateTime datetime_from_seconds(Int64 sec) => RefrenceTime.AddSeconds(sec);



        /// <summary>
        /// Shift and tariff values are read live from Dispenser.config on every access.
        /// </summary>
        public static double Shift0Price => Dispenser.config.shift0Price;
        public static double Shift1Price => Dispenser.config.shift1Price;
        public static double Shift2Price => Dispenser.config.shift2Price;
        public static double SleepoverFin => Dispenser.config.sleepoverFin;

        public static int FinDays => Dispenser.config.finDays;

        public static int FreeMin => Dispenser.config.freeMin;

        public static bool CalcFrectionAnHour => Dispenser.config.calcFrectionAnHour;

        public static bool PayByFirstShift => Dispenser.config.payByFirstShift;

        /// <summary>
        /// Little-endian: arr[0] is the lowest byte. The array needs at least four elements.
        /// </summary>
        public static System.Func<byte[], UInt32> pack = (arr) => { return (UInt32)(arr[3] << 24) | (UInt32)(arr[2] << 16) | (UInt32)(arr[1] << 8) | arr[0]; };

        /// <summary>
        /// Formats the first four bytes as a dotted IPv4 string, in array order.
        /// </summary>
        public static System.Func<byte[], string> ipStr = (arr) => { return string.Format("{0:G}.{1:G}.{2:G}.{3:G}", arr[0], arr[1], arr[2], arr[3]); };



        public static String getLocalIP()
        {
            String ip = "127.0.0.1";
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                ip = address.ToString();
            }
            return ip;
        }
        /// <summary>
        /// Returns the first IPv4 address. On any failure, or when there is none, the error is
        /// logged and an empty string is returned.
        /// </summary>
        public static String getLocalIP_()
        {
            try
            {
                IPHostEntry iPHostEntry = Dns.GetHostEntry(Dns.GetHostName());
                for (int i = 0; i < iPHostEntry.AddressList.Length; i++)
                {
                    if (iPHostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        return iPHostEntry.AddressList[i].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
            }
            return "";
        }

        public static Int64 GetRandomInt64()
        {
            var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] randomNumber = new byte[8];
            rng.GetBytes(randomNumber);
            long result = 0;
            int i = 0;
            // Assembles the eight random bytes little-endian, so the result may be negative.
            foreach (byte s in randomNumber)
                result |= (((long)s) << (i++ * 8));
            return result;
        }

        public static Int64 GetRandomByte()
        {
            var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] randomNumber = new byte[8];
            rng.GetBytes(randomNumber);
            // Adds two random bytes, so the result ranges from 0 to 510 and is not uniform.
            return randomNumber[1] + randomNumber[4];
        }

        /// <summary>
        /// Maps controller SDK error codes 1..12 to text. Any other code yields an empty string.
        /// </summary>
        public static string getErrorMessage(byte number)
        {
            string msg = "";
            switch (number)
            {
                case (byte)API.TCP102_ERR.PARAMETER:
                    msg = "Parameter error.";
                    break;
                case (byte)API.TCP102_ERR.WSASTARTUP:
                    msg = "Can't start Windows Asynchronous Socket.";
                    break;
                case (byte)API.TCP102_ERR.GET_HOST_NAME:
                    msg = "Can't get host name.";
                    break;
                case (byte)API.TCP102_ERR.GET_SOCKET:
                    msg = "Acquire socket fail from your system.";
                    break;
                case (byte)API.TCP102_ERR.OPEN_PORT:
                    msg = "Can't open the port 8008 of your system.Maybe the 8008 port has been opened by other application.";
                    break;
                case (byte)API.TCP102_ERR.LISTEN_PORT:
                    msg = "Can't listen the port 8008 of your system.";
                    break;
                case (byte)API.TCP102_ERR.START_SERVER:
                    msg = "Create server thread fail.This server thread used to listen 8008 port and receive data when TCP102 conrtoller send data to PC automatically.";
                    break;
                case (byte)API.TCP102_ERR.CONNECT_TMO:
                    msg = "Connect to controller timeout.";
                    break;
                case (byte)API.TCP102_ERR.ACCEPT_ASK:
                    msg = "Can't receive Response from controller.The TCP102 should send a Response to PC when it received and execute a command.";
                    break;
                case (byte)API.TCP102_ERR.ASK_CHECK:
                    msg = "The Response received from controller Check Error.";
                    break;
                case (byte)API.TCP102_ERR.SOCKET_SEND:
                    msg = "Send data to TCP102 controller fail.";
                    break;
                case (byte)API.TCP102_ERR.CTR_EXE_CMD_FAIL:
                    msg = "Controller can't execute the command.Maybe parameter of the command wrong.";
                    break;
            }
            return msg;
        }

        public static DateTime convertTime(String time)
        {
            return DateTime.Parse(time);
        }

        /// <summary>
        /// An empty return means the length is acceptable. Any non-empty return is the error text.
        /// </summary>
        public static String determineArraySize(int arrLen, int len)
        {
            if (arrLen <= 0)
            {
                return "Data cannot be empty.";
            }
            if (arrLen > len)
            {
                return "The data to be sent is too big.";
            }
            return "";
        }

        public static bool between(long x, long min, long max)
        {
            // The product is zero or negative only when x lies between the bounds, in either
            // order. For example, x=5, min=1, max=10 gives (-5)*(4) = -20, so the result is true.
            return (x - max) * (x - min) <= 0;
        }

        public static byte[] int2ByteArray(int intValue)
        {
            byte[] array = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                // Little-endian. For example, 0x01020304 becomes {04, 03, 02, 01}.
                array[i] = (byte)((intValue >> 8 * i) & 0xFF);
            }
            return array;
        }

        public static void putBytesToList(List<byte> list, byte[] bytes)
        {
            if ((list != null) && (bytes != null) && (bytes.Length != 0))
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    list.Add(bytes[i]);
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, for a null or empty list.
        /// </summary>
        public static byte[] arraylistTobytes(List<byte> list)
        {
            if ((list != null) && (list.Count > 0))
            {
                byte[] bytes = new byte[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    bytes[i] = list[i];
                }
                return bytes;
            }
            return null;
        }

        public static string byte2HexString(byte[] data)
        {
            // Uppercase hex with no separators. For example, {0x0A, 0xFF} becomes "0AFF".
            return BitConverter.ToString(data, 0).Replace("-", string.Empty);
        }

        public static byte[] hexString2Byte(string hex)
        {
            // An odd trailing character is ignored, and non-hex input throws FormatException.
            byte[] returnBytes = new byte[hex.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
            {
                returnBytes[i] = (byte)Convert.ToInt32(hex.Substring(i * 2, 2), 16);
            }
            return returnBytes;
        }
    }
}
