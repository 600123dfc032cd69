/*
 * Most methods here wrap one native PMS105 controller call each: they fill an API struct, make a
 * single TCP105_ call, log the result code through Common.getErrorMessage and return the code.
 * InitDLL has to run first. It starts the native layer and stores the controller address in a
 * static field that ReadConfigInfo depends on, while most other methods take the address as a
 * parameter. InitCallBack registers the managed delegates the native layer uses for data the
 * controller pushes on its own. OpenBarrier, CloseBarrier, StopBarrier and PrintTicket build
 * larger actions out of several single-call methods: relay, voice, barrier and serial-port
 * commands. Failures mostly surface as a byte code or only in the log, while bad text or oversized
 * input raises exceptions from parsing, conversion or buffer copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Configuration;

using System.Threading;

namespace PMS105CL
{
    // PMS105 道闸/票箱/读卡器控制器
    public class SDK
    {
        /// <summary>
        /// Holds the controller address last passed to InitDLL, stored even when initialisation
        /// fails. ReadConfigInfo reads it, so it is null until InitDLL has run.
        /// </summary>
        private static string ctr_ip;

        /// <summary>
        /// ReadIO walks this table in array order to turn the controller's four IO state bytes into
        /// text. Entries are grouped by a first number from 1 to 4 and a second from 0 to 7, 32
        /// entries in all, which is the same count as the bits ReadIO packs into one value. Each
        /// entry carries a label and two state texts. Reordering entries changes the order of the
        /// text ReadIO produces.
        /// </summary>
        public static OneBit[] IO_DATA = new OneBit[] {
            new OneBit(1, 0,   "Card Error:",  "0-Card Dispenser Error",      "1-Card Dispenser Normal"),
            new OneBit(1, 1,   "Low Card Count:",   "0-Low Card Count in Card Dispenser",       "1-Unkown"),
            new OneBit(1, 2,   "Card in Position:", "0-Card at reading or dispensing position",      "1-1-Card not Ready"),
            new OneBit(1, 3,   "Card Ready:",      "0-Card Ready",                "1-Card not Ready"),
            new OneBit(1, 4,  "NA",      "NA",                 "NA"),
            new OneBit(1, 5,  "NA",      "NA",                  "NA"),
            new OneBit(1, 6,  "NA",      "NA",             "NA"),
            new OneBit(1, 7,  "NA",      "NA",              "NA"),

            new OneBit(2, 0, "DIP Switch bit 4：",  "0 – ON，Card reader 3 does not need loop detector enable",      "1 – OFF，Card reader3 requires loop detector for reading"),
            new OneBit(2, 1, "DIP Switch bit 3：",   "0 – ON，Card reader 2 does not need loop detector enable",       "1 – OFF，Card reader 2 requires loop detector for reading"),
            new OneBit(2, 2, "DIP Switch bit 2：", "0 – ON，Card reader 1 does not need loop detector enable",      "1 – OFF，Card reader 1 requires loop detector enable for reading"),
            new OneBit(2, 3,  "DIP Switch bit 1：",      "0 – ON，Defined as Exit",                "1 – OFF，Defined as Entrance"),
            new OneBit(2, 4,  "Card Box Empty:",      "0-Card Dispenser Card Box Empty",                 "1-Unkown"),
            new OneBit(2, 5,  "DIP Switch bit 5：",      "0 – ON，",                  "1 – OFF，"),
            new OneBit(2, 6,  "DIP Switch bit 6：",      "0 – ON，Reserved for Software Upgrade",             "1 – OFF，Default State"),
            new OneBit(2, 7,  "DIP Switch bit 7：",      "0 – ON，",              "1 – OFF，"),

            new OneBit(3, 0,   "NA",  "NA",      "NA"),
            new OneBit(3, 1,   "Help Button：",   "0-Help Button Valid",       "1-Invalid"),
            new OneBit(3, 2,   "Pick Card Button:", "0-Pick Card Button Valid",      "1-Invalid"),
            new OneBit(3, 3,   "Loop detector input：",      "0-Ticket box loop detector input valid",                "1-Invalid"),
            new OneBit(3, 4,  "DIP Switch bit ８：",      "0 – ON，Restore Default IP Address",                "1 – OFF，Default State"),
            new OneBit(3, 5,  "Optocoupler 2 Input:",      "1 - Optocoupler 1 input valid",                  "0 - invalid"),
            new OneBit(3, 6,  "Optocoupler 1 Input:",      "1 - Optocoupler 1 input valid",             "0 - invalid"),
            new OneBit(3, 7,  "NA",      "NA",              "NA"),

            new OneBit(4, 0,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 1,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 2,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 3,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 4,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 5,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 6,  "Reserved",      "Reserved",              "Reserved"),
            new OneBit(4, 7,  "Reserved",      "Reserved",              "Reserved"),
        };
        /// <summary>
        /// Starts the native layer with PRIORITY_FIRST for the given controller and returns true
        /// only for result code 0. The address is kept in the static field even on failure, so a
        /// later ReadConfigInfo still targets it.
        /// </summary>
        public static bool InitDLL(string ctr_ip)
        {
            // Every method starts from UKNOWN and overwrites it with the native result; the
            // starting value only reaches a caller in RS232Transmit's unknown-port branch.
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            ret = API.TCP105_InitDll(PMS105.PRIORITY_FIRST, ctr_ip);

            SimpleLog.Log("InitDLL(" + ctr_ip + ") " + Common.getErrorMessage(ret));
            SDK.ctr_ip = ctr_ip;
            return ret == 0;
        }

        public static string GetHostIP(string netMaskIP)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // The native call writes into this 20-character buffer. Its text is returned whatever
            // the result code, so a failed call yields whatever the buffer holds, an empty string
            // if nothing was written.
            StringBuilder builder = new StringBuilder(20);
            ret = API.TCP105_GetHostIP(builder, netMaskIP);

            string hostIP = builder.ToString();
            SimpleLog.Log("GetHostIP(mask:" + netMaskIP + ").Return(ip:" + hostIP + ") " + Common.getErrorMessage(ret));

            return hostIP;
        }

        public unsafe static double GetDllVersion() //%.2 double precision issue
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // The starting value 1 remains if the native call leaves it unchanged; the scaling
            // below then gives 0.01, which rounds to 0.
            uint versionNumber = 1;
            ret = API.TCP105_GetDllVersion(&versionNumber);

            // Divides by 100 and rounds to one decimal; for example 123 becomes 1.23 and is
            // returned as 1.2.
            double versionNumberInDecimal = Math.Round((versionNumber / 100.0), 1);
            SimpleLog.Log(String.Format("GetDllVersion:{0} ", versionNumberInDecimal) + Common.getErrorMessage(ret));

            return versionNumberInDecimal;
        }

        //控制器主动上传记录/进、出车场时调用的回调函数
        static API.CALLBACK_FUN fun = new API.CALLBACK_FUN();
        /// <summary>
        /// Copies all nine delegates into the shared static callback struct and hands it to the
        /// native layer by reference under PRIORITY_FIRST. Because that struct lives in a static
        /// field, the delegates stay reachable from managed code after this method returns. A
        /// second call overwrites every slot. The result code is only logged, so callers cannot see
        /// a failed registration.
        /// </summary>
        public static void InitCallBack(API.ReadedCardNumber fReadedCardNumber, API.ReadedICCard fReadedICCard, API.WriteICReturn fWriteICReturn, API.EnteredICCard fEnteredICCard, API.ExitedICCard fExitedICCard, API.CtrUploadIDRecord fCtrUploadIDRecord, API.CtrUploadBarCode fCtrUploadBarCode, API.CtrUploadIOState fCtrUploadIOState, API.CtrUploadRS232Data fCtrUploadRS232Data)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            fun.p_ReadedCardNumberCallBack = fReadedCardNumber;
            fun.p_ReadedICCardCallBack = fReadedICCard;
            fun.p_WriteICReturnCallBack = fWriteICReturn;
            fun.p_EnterICCardCallBack = fEnteredICCard;
            fun.p_ExitedICCardCallBack = fExitedICCard;
            fun.p_CtrUploadIDRecordCallBack = fCtrUploadIDRecord;
            fun.p_CtrUploadBarCodeCallBack = fCtrUploadBarCode;
            fun.p_CtrUploadIOStateCallBack = fCtrUploadIOState;
            fun.p_CtrUploadRS232DataCallBack = fCtrUploadRS232Data;

            ret = API.TCP105_InitCallBack(PMS105.PRIORITY_FIRST, ref fun);
            SimpleLog.Log("InitCallBack(done) " + Common.getErrorMessage(ret));
        }

        /****************************************** 基础功能 ******************************************************************/
        /// <summary>
        /// 重启控制器
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="sequence"></param>
        /// <param name="time_out"></param>
        /// <returns></returns>
        public static byte ResetController(string ctr_ip, uint sequence = 0, uint time_out = PMS105.TIME_OUT_DEFAULT_IN_SECOND)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // Sequence defaults to 0 and the time-out to the seconds default; both pass straight
            // through, and the raw result code is returned.
            ret = API.TCP105_ResetController(ctr_ip, sequence, time_out);
            SimpleLog.Log(String.Format("ResetController({0},{1},{2}) ", ctr_ip, sequence, time_out) + Common.getErrorMessage(ret));

            return ret;
        }

        /// <summary>
        /// 读取控制器版本
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="sequence"></param>
        /// <param name="time_out"></param>
        /// <returns></returns>
        public static string ReadControllerVersion(string ctr_ip, uint sequence = 0, uint time_out = PMS105.TIME_OUT_DEFAULT_IN_SECOND)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // The whole 13-byte buffer is decoded as UTF-8 whether the call succeeded or not, so
            // unused zero bytes come back as '\0' characters at the end of the string.
            byte[] buf = new byte[13];
            ret = API.TCP105_ReadControllerVersion(ctr_ip, sequence, time_out, buf);

            SimpleLog.Log(String.Format("ReadControllerVersion({0},{1},{2}) ", ctr_ip, sequence, time_out) + Common.getErrorMessage(ret));
            return Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// 写入配置信息
        /// </summary>
        /// <param name="cofig_info"></param>
        /// <returns></returns>
        public static byte WriteConfigInfo(string ctr_ip, ref API.STRUCT_SYS_CONFIG_INFO cofig_info)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // Sends the caller's struct to the address given as a parameter, not the stored one,
            // with SEQ_FIRST and the default time-out.
            ret = API.TCP105_DownLoadConfigInfo(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, ref cofig_info);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }
        /// <summary>
        /// Reads from the address stored by InitDLL, so InitDLL must run first. The new struct is
        /// returned even when the call fails, so a failed read looks like a default-valued config
        /// and only the log shows the code.
        /// </summary>
        public static API.STRUCT_SYS_CONFIG_INFO ReadConfigInfo()
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            API.STRUCT_SYS_CONFIG_INFO config_info = new API.STRUCT_SYS_CONFIG_INFO();
            ret = API.TCP105_ReadConfigInfo(ctr_ip, ref config_info);

            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return config_info;
        }

        public static byte SetTime(string ctr_ip, DateTime dateTime)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // Only year through second are copied from the DateTime, so anything below a second is
            // dropped; each part fits its field because DateTime limits its ranges.
            API.STRUCT_SET_TIME time = new API.STRUCT_SET_TIME();
            time.Year = Convert.ToUInt16(dateTime.Year);
            time.Month = Convert.ToByte(dateTime.Month);
            time.Date = Convert.ToByte(dateTime.Day);
            time.Hour = Convert.ToByte(dateTime.Hour);
            time.Minute = Convert.ToByte(dateTime.Minute);
            time.Second = Convert.ToByte(dateTime.Second);

            ret = API.TCP105_SetTime(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, ref time);
            SimpleLog.Log("SetTime(" + ctr_ip + " | " + dateTime.ToString() + ") " + Common.getErrorMessage(ret));

            return ret;
        }

        /// <summary>
        /// 读取IC卡
        /// </summary>
        /// <param name="reader">读卡器号 </param>
        /// <param name="sector">扇区号</param>
        /// <returns></returns>
        public static byte ReadICCard(string ctr_ip, byte reader, byte sector)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            API.STRUCT_RD_IC card = new API.STRUCT_RD_IC();

            card.ReaderNum = reader;   //从1开始
            card.SectorNum = sector;   //1-15
            card.Key = new byte[6] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };    //初始密码,固定,不会改动

            // The time-out slot gets 5 here, where most calls pass the seconds default. Only the
            // result code is returned to the caller.
            ret = API.TCP105_ReadICCard(ctr_ip, PMS105.SEQ_FIRST, 5, ref card);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        /// <summary>
        /// 写入IC卡
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="sector"></param>
        /// <param name="card"></param>
        /// <param name="txtBlock1"></param>
        /// <param name="txtBlock2"></param>
        /// <param name="txtBlock3"></param>
        /// <returns></returns>
        public static byte WriteICCard(string ctr_ip, byte reader, byte sector, uint card, string txtBlock1, string txtBlock2, string txtBlock3)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            API.STRUCT_WR_IC wr_ic = new API.STRUCT_WR_IC();
            wr_ic.ReaderNum = reader;   //从1开始
            wr_ic.CardID = card;  //0-9
            wr_ic.SectorNum = sector;   //1-15
            wr_ic.Key = new byte[6] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };    //初始密码,固定,不会改动
            wr_ic.Block0Data = new byte[16];
            wr_ic.Block1Data = new byte[16];
            wr_ic.Block2Data = new byte[16];

            // txtBlock1 to txtBlock3 fill Block0Data to Block2Data. A text equal to the exact
            // all-zero pattern leaves its block zeroed; any other text has its UTF-8 bytes copied
            // from offset 0, so "AB" gives 0x41 0x42 and fourteen zeros. More than 16 bytes makes
            // CopyTo throw, and a null text throws on Equals.
            if (!txtBlock1.Equals("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00")) { Encoding.UTF8.GetBytes(txtBlock1).CopyTo(wr_ic.Block0Data, 0); }
            if (!txtBlock2.Equals("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00")) { Encoding.UTF8.GetBytes(txtBlock2).CopyTo(wr_ic.Block1Data, 0); }
            if (!txtBlock3.Equals("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00")) { Encoding.UTF8.GetBytes(txtBlock3).CopyTo(wr_ic.Block2Data, 0); }

            // This write gets a time-out of 10, longer than the read above.
            ret = API.TCP105_WriteICCard(ctr_ip, PMS105.SEQ_FIRST, 10, ref wr_ic);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        /// <summary>
        /// LED 显示
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte LedDisplay(string ctr_ip, string ledDisplayText)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            //LED 显示不支持 utf8
            byte[] bText = Encoding.Default.GetBytes(ledDisplayText);  //length=2*len(text)
            // Echoes the text to the console after a round trip through the same encoding, showing
            // what the display will receive.
            Console.WriteLine(Encoding.Default.GetString(bText));

            API.STRUCT_LED_DISPLAY led = new API.STRUCT_LED_DISPLAY();
            led.DisData = new byte[128];
            // DisDataLen is a byte, so Convert.ToByte throws when the encoded text exceeds 255
            // bytes. Between 129 and 255 bytes this passes but the copy into the 128-byte DisData
            // throws, so at most 128 encoded bytes can be shown.
            led.DisDataLen = Convert.ToByte(bText.Length);   //不包含'\0'

            bText.CopyTo(led.DisData, 0);

            ret = API.TCP105_LedDisplay(ctr_ip, PMS105.SEQ_FIRST, 3, ref led);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;

        }

        /// <summary>
        ///  LED和扬声器，语音、场费金额支持UTF-8，不支持GB2312，扬声器、语音不会复位
        ///  理论上，它涉及到3套汉字库，可实现：简体、繁体、英文的组合，灵活设置。能让语音与显示内容对上
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte PlayVoice(string ctr_ip, List<Byte> voicesList)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            API.STRUCT_PLAY_VOICE voice = new API.STRUCT_PLAY_VOICE();
            voice.VoiceBuff = new byte[32];
            // The count is taken before reversing. A list over 255 entries throws here, and one
            // over 32 throws at CopyTo into the 32-byte VoiceBuff.
            voice.VoiceNum = Convert.ToByte(voicesList.Count());

            // List.Reverse works in place, so the caller's list is reversed as well. The log then
            // shows the entry that was last in the original order, or -1 for an empty list.
            voicesList.Reverse(); //索引从0开始,听起来怪怪的
            voicesList.CopyTo(voice.VoiceBuff, 0);

            ret = API.TCP105_PlayVoice(ctr_ip, PMS105.SEQ_FIRST, 1, ref voice);
            SimpleLog.Log(String.Format("PlayVoice({0}).({1}) ", ctr_ip, voicesList.Count > 0 ? voicesList[0] : -1) + Common.getErrorMessage(ret));
            return ret;
        }
        public static byte PlayCharge(string ctr_ip, object carType, string charge)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            API.STRUCT_PLAY_CHARGE playCharge = new API.STRUCT_PLAY_CHARGE();
            // The car type may be any object Convert.ToByte accepts, such as a number or numeric
            // string.
            playCharge.CarType = Convert.ToByte(carType);
            // Parse throws on non-numeric text or on values over 65535. Convert.ToByte on carType
            // throws above 255.
            playCharge.Charge = UInt16.Parse(charge);

            ret = API.TCP105_PlayCharge(ctr_ip, PMS105.SEQ_FIRST, 1, ref playCharge);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        public static byte PlayPeriod(string ctr_ip, string year, string month, string day)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            API.STRUCT_PLAY_PERIOD period = new API.STRUCT_PLAY_PERIOD();
            // UInt16.Parse throws on null, but Convert.ToByte on a null string returns 0, so a
            // null month or day is sent as 0. Non-numeric text or values over 255 throw.
            period.Year = UInt16.Parse(year);
            period.Month = Convert.ToByte(month);
            period.Day = Convert.ToByte(day);

            ret = API.TCP105_PlayPeriod(ctr_ip, PMS105.SEQ_FIRST, 1, ref period);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;

        }

        public static byte PlayPeriodDays(string ctr_ip, string remainDays)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // Limits the remaining days to 0 through 65535; other text throws before anything is
            // sent.
            UInt16 days = UInt16.Parse(remainDays);
            ret = API.TCP105_PlayPeriodDays(ctr_ip, PMS105.SEQ_FIRST, 1, days);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        /// <summary>
        /// 经测试，RS485 可与端口直接进行数据交互，显示任意字符
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte RS485Transmit(string ctr_ip, string text)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            byte[] bufText = Encoding.UTF8.GetBytes(text);
            API.STRUCT_RS485_TRANS rs485 = new API.STRUCT_RS485_TRANS();
            // Same limits as LedDisplay: over 255 UTF-8 bytes throws in Convert.ToByte, and 129 to
            // 255 throws when copying into the 128-byte TransData. A Chinese character takes three
            // UTF-8 bytes, so 42 of them fit.
            rs485.Translen = Convert.ToByte(bufText.Length);
            rs485.TransData = new byte[128];
            bufText.CopyTo(rs485.TransData, 0);  //不会影响TransDataLen

            ret = API.TCP105_RS485Transmit(ctr_ip, PMS105.SEQ_FIRST, 2, ref rs485);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;

        }

        //发送长度有限制 64
        public static unsafe byte RS232Transmit(string ctr_ip, string portName, int sequence, byte[] buf, int start, int len)
        {
            // If the port name is not COM1 to COM4, this starting code is returned at once, with
            // no native call and no log entry.
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            byte idx = 1;
            // Upper-casing and trimming make " com2 " match COM2, so case and surrounding spaces
            // do not matter.
            portName = portName.ToUpper().Trim(); 
            switch (portName)
            {
                case "COM1":
                    idx = 1;
                    break;
                case "COM2":
                    idx = 2;
                    break;
                case "COM3":
                    idx = 3;
                    break;
                case "COM4":
                    idx = 4;
                    break;
                default:
                    return ret;

            }
            API.STRUCT_RS232_TRANS port = new API.STRUCT_RS232_TRANS();
            port.ComNumber = idx;
            // A len above 255 throws here. The unmanaged block is sized to exactly TransDataLen
            // bytes, and Marshal.Copy throws unless start plus len lies within buf.
            port.TransDataLen = Convert.ToByte(len);
            IntPtr data = Marshal.AllocCoTaskMem(port.TransDataLen);
            Marshal.Copy(buf, start, data, port.TransDataLen);
            // The struct holds a raw pointer into that unmanaged block, so the block has to stay
            // allocated until the native call returns; it is freed only after the call and the
            // log.
            port.TransDataBuff = (byte*)data.ToPointer();

            ret = API.TCP105_RS232Transmit(ctr_ip, (uint)sequence, 1, ref port);                                       //_sequence:序列号.如两个不同命令使用同一序列号,则接口函数返回"四次超时没有返回"
            SimpleLog.Log(String.Format("RS232Transmit({0},{1},{2},{3},{4}) ", ctr_ip, portName, sequence,start,len) + Common.getErrorMessage(ret));

            Marshal.FreeCoTaskMem(data);
            return ret;
        }

        /// <summary>
        /// 发卡/回收机
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static byte CardDispenserControl(string ctr_ip, API.CARD_MACHINE_ACTION cmd)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // The enum member is cast to a byte and sent as the command. The same
            // CARD_MACHINE_ACTION enum serves both machines, so the wrappers further down pick the
            // member that fits each one.
            ret = API.TCP105_CardDispenserControl(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, (byte)cmd);
            SimpleLog.Log(String.Format("CardDispenserControl({0}, {1}) ", ctr_ip, cmd) + Common.getErrorMessage(ret));
            return ret;
        }
        public static byte CardCollectorControl(string ctr_ip, API.CARD_MACHINE_ACTION cmd)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // Same as CardDispenserControl, but through the collector's native call.
            ret = API.TCP105_CardCollectorControl(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, (byte)cmd);
            SimpleLog.Log(String.Format("CardCollectorControl({0},{1}) ", ctr_ip, cmd) + Common.getErrorMessage(ret));
            return ret;
        }



        /// <summary>
        /// 开关量输出
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="oc1"></param>
        /// <param name="oc2"></param>
        /// <param name="oc3"></param>
        /// <param name="oc4"></param>
        /// <returns></returns>
        public static byte WriteIO(string ctr_ip, bool oc1, bool oc2, bool oc3, bool oc4)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // Each true flag sets one bit: oc1 0x01, oc2 0x02, oc3 0x04, oc4 0x08; for example oc1
            // and oc3 give 0x05. All four outputs go in one byte, so a false flag is sent as a 0
            // bit, not left out.
            byte val = 0x00;
            if (oc1 == true) val = Convert.ToByte(val | 0x01);
            if (oc2 == true) val = Convert.ToByte(val | 0x02);
            if (oc3 == true) val = Convert.ToByte(val | 0x04);
            if (oc4 == true) val = Convert.ToByte(val | 0x08);

            ret = API.TCP105_WriteIO(ctr_ip, PMS105.SEQ_FIRST, 1, val);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        /// <summary>
        /// 读取IO信息
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static string ReadIO(string ctr_ip, ref string fullText)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            API.STRUCT_IO_STATE ios = new API.STRUCT_IO_STATE();
            ret = API.TCP105_ReadIO(ctr_ip, PMS105.SEQ_FIRST, 1, ref ios);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            // Packs the four state bytes with IOStateData1 as the low byte; for example bytes
            // 0x0F, 0xA0, 0x00, 0x00 give 0x0000A00F.
            uint x = ((uint)ios.IOStateData4 << 24 | (uint)ios.IOStateData3 << 16 | (uint)ios.IOStateData2 << 8 | ios.IOStateData1);
            StringBuilder sb = new StringBuilder();
            // Each table entry receives the whole packed value, and their texts are joined in
            // table order into fullText.
            foreach (var item in IO_DATA)
            {
                sb.Append(item.state(x));
            }
            fullText = sb.ToString();


            // Returns the four bytes as upper-case hex without padding, low byte first; the
            // example above yields "F A0 0 0". This is built from the struct even when the call
            // failed.
            return Convert.ToString(ios.IOStateData1, 16).ToUpper() + " " + Convert.ToString(ios.IOStateData2, 16).ToUpper() + " " + Convert.ToString(ios.IOStateData3, 16).ToUpper() + " " + Convert.ToString(ios.IOStateData4, 16).ToUpper();
        }

        /// <summary>
        /// 光幕控制（实际为开/关红外线功能）
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="open"></param>
        /// <returns></returns>
        public static byte LightControl(string ctr_ip, bool on)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            byte light = on == false ? API.LIGHT_CLOSE : API.LIGHT_OPEN;
            // The flag is mapped to LIGHT_OPEN or LIGHT_CLOSE and sent with a time-out of 1.
            ret = API.TCP105_LightControl(ctr_ip, PMS105.SEQ_FIRST, 1, light);
            SimpleLog.Log("LightControl(" + ctr_ip + ", " + (on ? "on" : "off") + ") " + Common.getErrorMessage(ret));
            return ret;
        }

        

        #region "Act as Servient, provide services as PMS105 SDK"

        /// <summary>
        /// 抬杆
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="exit">出口</param>
        public static void OpenBarrier(string ctr_ip, bool exit = false)
        {
            // Sets the relays in the order open on, close off, stop off. Each is a separate native
            // call whose result code is ignored, so a failed step does not stop the later ones.
            RelayControl(ctr_ip, API.RELAYS.RLY_OPEN, API.RELAY_STATE.ON);
            RelayControl(ctr_ip, API.RELAYS.RLY_CLOSE, API.RELAY_STATE.OFF);
            RelayControl(ctr_ip, API.RELAYS.RLY_STOP, API.RELAY_STATE.OFF);
            // The voice depends on direction: pls_enter plays at an entrance and
            // thanks_have_a_nice_day at an exit.
            PlayVoice(ctr_ip, new List<byte>() { (byte)(exit == false ? VOICE.pls_enter : VOICE.thanks_have_a_nice_day) });
            
            // The config value is in seconds and is scaled to milliseconds; for example 2.5
            // gives 2500. Ceiling rounds any fractional millisecond up. A
            // value of zero or less schedules no release, so the open relay stays on until
            // CloseBarrier or StopBarrier switches it off.
            int msec = (int)Math.Ceiling(Dispenser.config.gateOpenTimeOutInSec * 1000); //5s
            if (msec > 0)
            {
                // The controller address is passed as the callback state. The callback switches
                // off only the open relay on that same controller and leaves close and stop as set
                // above.
                Timeout.SetAsync(msec, delegate (object ip)
                {
                    RelayControl((string)ip, API.RELAYS.RLY_OPEN, API.RELAY_STATE.OFF);                            
                    return 0;
                }, ctr_ip);
            }
            SimpleLog.Log("OpenBarrier(" + ctr_ip+", "+ (exit ? "exit" : "enter") + ") ");

        }

        /// <summary>
        /// Mirrors OpenBarrier with the close relay on and the others off, then sends
        /// BARRIER_CLOSE. No voice plays and no timer is set here to switch the close relay off.
        /// </summary>
        public static void CloseBarrier(string ctr_ip)
        {
            RelayControl(ctr_ip, API.RELAYS.RLY_OPEN, API.RELAY_STATE.OFF);
            RelayControl(ctr_ip, API.RELAYS.RLY_CLOSE, API.RELAY_STATE.ON);
            RelayControl(ctr_ip, API.RELAYS.RLY_STOP, API.RELAY_STATE.OFF);
            // After the relays are set, the barrier close command is also sent.
            BarrierControl(ctr_ip, API.BARRIER_CLOSE);
            SimpleLog.Log("CloseBarrier(" + ctr_ip + ") ");
        }
        /// <summary>
        /// Switches only the stop relay on. No barrier command, timer or voice follows, and all
        /// three result codes are ignored.
        /// </summary>
        public static void StopBarrier(string ctr_ip)
        {
            RelayControl(ctr_ip, API.RELAYS.RLY_OPEN, API.RELAY_STATE.OFF);
            RelayControl(ctr_ip, API.RELAYS.RLY_CLOSE, API.RELAY_STATE.OFF);
            RelayControl(ctr_ip, API.RELAYS.RLY_STOP, API.RELAY_STATE.ON);
            SimpleLog.Log("StopBarrier(" + ctr_ip + ") ");
        }

        /// <summary>
        /// 闸门控制
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="barrier_cmd">PMS105.BARRIER_CMD_CLOSE_DOOR,PMS105.BARRIER_CMD_NOT_ENABLE_INFARED,PMS105.BARRIER_CMD_ENABLE_INFARED</param>
        /// <returns></returns>
        public static byte BarrierControl(string ctr_ip, byte barrier_cmd)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // barrier_cmd goes to the native call unchanged, with SEQ_FIRST and the default
            // time-out.
            ret = API.TCP105_BarrierControl(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, barrier_cmd);
            SimpleLog.Log(String.Format("BarrierControl({0},{1}) ", ctr_ip, barrier_cmd) + Common.getErrorMessage(ret));
            return ret;
        }

        /// <summary>
        ///  继电器控制
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="relay_nuber"></param>
        /// <param name="on"></param>
        /// <returns></returns>
        public static byte RelayControl(string ctr_ip, API.RELAYS relay_nuber, API.RELAY_STATE on)
        {
            SimpleLog.Log(String.Format("RelayControl({0}, {1}, {2})", ctr_ip, relay_nuber, on));
            // The enum member is cast to its number, and only RELAY_STATE.ON counts as on; any
            // other state value switches the relay off.
            return RelayControl(ctr_ip, (int)relay_nuber, API.RELAY_STATE.ON == on);
        }
        /// <summary>
        /// Maps relay numbers 1 to 4 and the on flag to the matching RELAYn_ON or RELAYn_OFF
        /// constant. Any other number leaves state at its starting value, which is still sent.
        /// </summary>
        public static byte RelayControl(string ctr_ip, int relay_nuber, bool on)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            byte state = 0x01;
            switch (relay_nuber)
            {
                case 1:
                    state = on == true ? API.RELAY1_ON : API.RELAY1_OFF;
                    break;
                case 2:
                    state = on == true ? API.RELAY2_ON : API.RELAY2_OFF;
                    break;
                case 3:
                    state = on == true ? API.RELAY3_ON : API.RELAY3_OFF;
                    break;
                case 4:
                    state = on == true ? API.RELAY4_ON : API.RELAY4_OFF;
                    break;
            }
            ret = API.TCP105_RelayControl(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, state);
            SimpleLog.Log(String.Format("RelayControl2({0}, {1}) ", ctr_ip, state) + Common.getErrorMessage(ret));


            return ret;
        }
        #endregion

        #region "Misc: Cardlist Reader" (SDK control only here, we will sync with it! and sync with Class CardKeyRecord )

        /// <summary>
        /// 增加白名单/黑名单
        ///  cardId 卡号
        ///  cardType卡类型
        /// </summary>
        /// <param name="seq"></param>
        /// <param name="cardid"></param>
        /// <param name="s"></param>
        /// <param name="yea"></param>
        /// <param name="mon"></param>
        /// <param name="d"></param>
        public static byte LoadCardList(string ctr_ip, ushort seq, UInt32 cardId, byte cardType, UInt16 y, byte m, byte d, string plateNo)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            API.STRUCT_CARD_LIST card_info = new API.STRUCT_CARD_LIST();
            // The caller's seq is stored inside the list entry, while the command itself always
            // goes out with SEQ_FIRST; the two are separate numbers.
            card_info.Sequence = seq;
            card_info.CardID = cardId;
            card_info.CardType = cardType;
            card_info.StopEffectTimeYear = y;
            card_info.StopEffectTimeMonth = m;
            card_info.StopEffectTimeDay = d;
            card_info.PlateNo = new byte[12];

            // PlateNo is a 12-byte field. An empty string leaves it zeroed, more than 12 UTF-8
            // bytes make CopyTo throw, and a null plate throws on Equals.
            if (!plateNo.Equals("")) { Encoding.UTF8.GetBytes(plateNo).CopyTo(card_info.PlateNo, 0); }

            ret = API.TCP105_LoadCardList(ctr_ip, PMS105.SEQ_FIRST, 3, ref card_info);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        public static byte ClearCardList(string ctr_ip)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // Both clear commands use SEQ_FIRST and the default time-out and return the raw result
            // code.
            ret = API.TCP105_ClearCardList(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));
            return ret;
        }

        public static byte ClearRecordList(string ctr_ip)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            ret = API.TCP105_ClearRecordList(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));
            return ret;
        }

        public static byte ReadCardList(string ctr_ip, uint sequence, uint time_out, UInt16 list_seq, ref API.STRUCT_CARD_LIST card_list)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // Pass-through: the caller picks sequence, time-out and list position, and card_list
            // goes by reference so the native call can fill it.
            ret = API.TCP105_ReadCardList(ctr_ip, sequence, time_out, list_seq, ref card_list);
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));
            return ret;
        }

        #endregion

        /// <summary>
        /// 关闭DLL, 不用了 , @ TCP105_InitDll(1,ip)
        /// </summary>
        /// <returns></returns>
        public static byte DllExit()  //CloseDevice 
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;
            // Shuts the native layer down. The stored address and the callback struct in this
            // class are left as they are.
            ret = API.TCP105_DllExit();
            SimpleLog.Log("DllExit() " + Common.getErrorMessage(ret));
            return ret;
        }

        #region "发卡,回收机"
        /// <summary>
        /// Each of the seven wrappers below sends one CARD_MACHINE_ACTION member through
        /// CardDispenserControl or CardCollectorControl and returns its code.
        /// </summary>
        public static byte DispenserReset(string ctr_ip)
        {
            return CardDispenserControl(ctr_ip, API.CARD_MACHINE_ACTION.DispenserReset);
        }
        public static byte DispenserCardOut(string ctr_ip)
        {
            return CardDispenserControl(ctr_ip, API.CARD_MACHINE_ACTION.DispenserCardOut);
        }
        public static byte DispenserCardDispense(string ctr_ip)
        {
            return CardDispenserControl(ctr_ip, API.CARD_MACHINE_ACTION.DispenserCardDispense);
        }
        public static byte DispenserCardReclaim(string ctr_ip)
        {
            return CardDispenserControl(ctr_ip, API.CARD_MACHINE_ACTION.DispenserCardReclaim);
        }

        public static byte CollectorReset(string ctr_ip)
        {
            return CardCollectorControl(ctr_ip, API.CARD_MACHINE_ACTION.CollectorReset);
        }
        public static byte CollectorCardCollect(string ctr_ip)
        {
            return CardCollectorControl(ctr_ip, API.CARD_MACHINE_ACTION.CollectorCardCollect);
        }
        public static byte CollectorCardReturn(string ctr_ip)
        {
            return CardCollectorControl(ctr_ip, API.CARD_MACHINE_ACTION.CollectorCardReturn);
        }

        /// <summary>
        /// 使能关匣弹卡功能
        /// </summary>
        /// <param name="ctr_ip"></param>
        /// <param name="enable_type"></param>
        /// <returns></returns>
        public static byte EnableTakeCardButton(string ctr_ip, bool enable)
        {
            byte ret = (byte)PMS105.ERROR_NUMBER.UKNOWN;

            // The flag is inverted when sent: enable true goes out as 0 and false as 1.
            ret = API.TCP105_EnableTakeCardButton(ctr_ip, PMS105.SEQ_FIRST, PMS105.TIME_OUT_DEFAULT_IN_SECOND, (byte)(enable == false ? 1 : 0));
            SimpleLog.Log(" . " + Common.getErrorMessage(ret));

            return ret;
        }

        #endregion 发卡
        #region "打印机"
        /// <summary>
        /// Builds the ticket bytes with KP352Printer.Printer.GetTicket and sends them through
        /// RS232Transmit to the controller port named in app settings, at most 64 bytes per call,
        /// since that is the send limit.
        /// </summary>
        public static void PrintTicket(string ctr_ip, string ticketID, string companyName, string subName, string dateTime, string note, string url)
        {
            const byte TICKET_SEGMENT_LENGTH = 64;
            try
            {
                // If the setting is missing, port_name is null and the first RS232Transmit throws
                // on ToUpper; the catch below logs that.
                string port_name = ConfigurationManager.AppSettings["KP352PRINTER_PORT_NAME"];  //"COM4"
                KP352Printer.Printer printer = new KP352Printer.Printer();
                byte[] buf = printer.GetTicket(ticketID, companyName, subName, dateTime, note, url);
                // Splits the buffer into full 64-byte segments plus a remainder. For example, 150
                // bytes give segCount 2 and segRemain 22, sent as bytes 0 to 63, 64 to 127 and 128
                // to 149. The remainder is always below 64, so it fits in a byte.
                int segCount = buf.Length / TICKET_SEGMENT_LENGTH;
                byte segRemain = (byte)(buf.Length % TICKET_SEGMENT_LENGTH);
                SimpleLog.Log("Print1: ticketID: "+ticketID+", companyName: "+companyName+", subName: "+subName+", dateTime: "+dateTime+", note: "+note+", url: "+url);
                SimpleLog.Log(String.Format("Print2: bufLen: {0}, segCount: {1}, segRemain: {2}", buf.Length, segCount, segRemain));

                byte ret = 0;
                for (int i = 0; i < segCount; i++)
                {
                    // Each segment uses its index as the sequence number, so consecutive segments
                    // never share one. A failed segment is logged and then ends the loop through
                    // an exception, so later segments are not sent.
                    if ((ret = SDK.RS232Transmit(ctr_ip, port_name, i, buf, i * TICKET_SEGMENT_LENGTH, TICKET_SEGMENT_LENGTH)) != (byte)PMS105.ERROR_NUMBER.SUCCESS)
                    {
                        SimpleLog.Log("PrintTicket1 "+Common.getErrorMessage(ret));
                        throw new Exception();
                    }
                }
                if (segRemain > 0)
                {
                    // The remainder goes out last with sequence segCount, continuing the numbering
                    // after the full segments.
                    if ((ret = SDK.RS232Transmit(ctr_ip, port_name, segCount, buf, segCount * TICKET_SEGMENT_LENGTH, segRemain)) != (byte)PMS105.ERROR_NUMBER.SUCCESS)
                    {
                        SimpleLog.Log("PrintTicket2 " + Common.getErrorMessage(ret));
                        throw new Exception();
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception stops here, including the ones thrown above for failed segments
                // and any from GetTicket. It is only logged and the method returns normally, so a
                // caller cannot tell a printed ticket from a failed one.
                SimpleLog.Log(e);
            }
        }
        #endregion
    }
}
