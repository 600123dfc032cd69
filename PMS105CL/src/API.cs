/*
 * Declares managed bindings to the native TCP102_SDK.dll, a library that drives a networked
 * controller: barrier, relays, light, card dispenser and collector, LED text, voice, IO lines, IC
 * card reading and writing, and a stored card list. Each import gives a C# TCP105_ name to a
 * C++-mangled TCP102_ entry point and returns one status byte, to be read against TCP102_ERR. All
 * imports except InitDll, GetHostIP, GetDllVersion, InitCallBack, ReadConfigInfo and DllExit
 * address a controller by IP string plus a sequence and time-out value. The sequential structs
 * copy native record layouts field for field, and every ByValArray field must hold exactly
 * SizeConst elements when marshaled or the marshaler throws. The CALLBACK_FUN table of delegates
 * goes to the library through InitCallBack, and the library passes events back through those
 * delegates as the *_MSG structs.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PMS105CL
{
    public class API
    {
        /// <summary>
        /// Status codes for the byte each import returns. The imports return byte, not this enum,
        /// so compare against (byte)TCP102_ERR.OK; a byte that matches no member still casts to an
        /// unnamed enum value.
        /// </summary>
        public enum TCP102_ERR
        {
            OK = 0,
            PARAMETER = 1,
            WSASTARTUP = 2,
            GET_HOST_NAME = 3,
            GET_SOCKET = 4,
            OPEN_PORT = 5,
            LISTEN_PORT = 6,
            START_SERVER = 7,
            CONNECT_TMO = 8,
            ACCEPT_ASK = 9,
            ASK_CHECK = 10,
            SOCKET_SEND = 11,
            CTR_EXE_CMD_FAIL = 12,
            /// <summary>
            /// 255 is the largest value a status byte can carry.
            /// </summary>
            NONE = 255,
        }

        /// <summary>
        /// Values equal BARRIER_CLOSE, BARRIER_OPEN and BARRIER_STOP below, so (byte)BARRIER.OPEN
        /// and BARRIER_OPEN are the same byte, 0x01.
        /// </summary>
        public enum BARRIER
        {
            CLOSE = 0,
            OPEN = 1,
            STOP = 2
        }

        /// <summary>
        /// OFF and ON equal the low nibble of the RELAYn_OFF and RELAYn_ON bytes below.
        /// </summary>
        public enum RELAY_STATE
        {
            OFF = 0,
            ON = 1
        }

        /// <summary>
        /// 0x31 to 0x37 repeat the DISPENSER_* and COLLECTOR_* byte constants one for one, in the
        /// same order; 0x38 has no matching constant.
        /// </summary>
        public enum CARD_MACHINE_ACTION
        {
            DispenserReset = 0x31,
            DispenserCardOut = 0x32,
            DispenserCardDispense = 0x33,
            DispenserCardReclaim = 0x34,
            CollectorReset = 0x35,
            CollectorCardCollect = 0x36,
            CollectorCardReturn = 0x37,
            EnableTakeCardButton = 0x38
        }

        /// <summary>
        /// Numbered 1 to 4. The RELAYn_* command bytes put the relay number in the high nibble
        /// instead.
        /// </summary>
        public enum RELAYS
        {
            RLY_STOP = 0x01,
            RLY_LIGHT = 0x02,
            RLY_OPEN = 0x03,
            RLY_CLOSE = 0x04
        }


        /// <summary>
        /// Command bytes reuse values across groups: 0x31 is both DISPENSER_RESET and RELAY3_ON,
        /// and 0x01 is both LIGHT_OPEN and BARRIER_OPEN. A byte therefore means something only
        /// together with the import it is passed to.
        /// </summary>
        public const byte DISPENSER_RESET = 0x31;
        public const byte DISPENSER_ISSUE_1 = 0x32;
        public const byte DISPENSER_ISSUE_2 = 0x33;
        public const byte DISPENSER_CALL_BACK = 0x34;

        public const byte COLLECTOR_RESET = 0x35;
        public const byte COLLECTOR_RECEIVE = 0x36;
        public const byte COLLECTOR_RECEDE = 0x37;

        public const byte LIGHT_OPEN = 0x01;
        public const byte LIGHT_CLOSE = 0x00;

        public const byte BARRIER_CLOSE = 0x00;
        public const byte BARRIER_OPEN = 0x01;
        public const byte BARRIER_STOP = 0x02;

        /// <summary>
        /// Each relay byte is (relay number &lt;&lt; 4) | state. For example, RELAY3_ON = 3
        /// &lt;&lt; 4 | 1 = 0x31 and RELAY2_OFF = 2 &lt;&lt; 4 | 0 = 0x20.
        /// </summary>
        public const byte RELAY1_OFF = 0x10;
        public const byte RELAY1_ON = 0x11;
        public const byte RELAY2_OFF = 0x20;
        public const byte RELAY2_ON = 0x21;
        public const byte RELAY3_OFF = 0x30;
        public const byte RELAY3_ON = 0x31;
        public const byte RELAY4_OFF = 0x40;
        public const byte RELAY4_ON = 0x41;

        /// <summary>
        /// With default packing the layout is 24 bytes with no padding: the four 4-byte address
        /// arrays at offsets 0–15, the four mode bytes at 16–19, TerPort at 20 and PCPort at 22.
        /// The arrays make the struct non-blittable, so every by-ref call copies it out to native
        /// memory and back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_SYS_CONFIG_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] 
            public byte[] TermIP;
            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] 
            public byte[] Gatewate;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] SubNetMask;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ServerIP;

            public byte Wg1WorkMode;
            public byte Wg2WorkMode;

            public byte Com1WorkMode;
            public byte Com2WorkMode;

            public ushort TerPort;
            public ushort PCPort;
        }

        /// <summary>
        /// Every field is byte-sized, so there is no padding and the struct is 60 bytes. The 48
        /// bytes of SectorData match the three 16-byte blocks sent through STRUCT_WR_IC.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC_CARD_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte ReaderID;
            public byte ReadState;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] CardID;
            public byte SectorNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
            public byte[] SectorData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CARD_NUMBER_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte ReaderID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] CardID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WRITE_IC_RETURN
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte ReaderID;
            public byte WriteState;            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] CardID;
            public byte SectorNum;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RS232_RECEIVED_DATA_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte ReaderNum;
            /// <summary>
            /// DataLen is a byte and can reach 255, while RevData is fixed at 128 bytes, so any
            /// read of RevData driven by DataLen has to stop at 128.
            /// </summary>
            public byte DataLen;           
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] RevData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ENTERED_IC_CARD_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte ReaderID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] CardID;
            public byte CardType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] EnterTime;
        }

        /// <summary>
        /// Same leading fields as ENTERED_IC_CARD_MSG, followed by a second 7-byte time array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EXITED_IC_CARD_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte ReaderID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] CardID;
            public byte CardType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] EnterTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] ExitTime;
            
        }


        /// <summary>
        /// Shaped like ENTERED_IC_CARD_MSG, but Seq_Num takes the place of ReaderID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ID_CARD_RECORD_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            public byte Seq_Num;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] CardID;
            public byte CardType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] EnterTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BAR_CODE_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            /// <summary>
            /// As with RevData, the byte DataLen can exceed the 128-byte BarData array, so any read
            /// of BarData driven by DataLen has to stop at 128.
            /// </summary>
            public byte DataLen; 
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] BarData;
        }

        /// <summary>
        /// IO_Data and ChangeBitBytes are four bytes each, the same width as the four fields of
        /// STRUCT_IO_STATE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATE_MSG
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ControllerIP;
            public byte CommandSeq;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IO_Data;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ChangeBitBytes;
        }

        /// <summary>
        /// Year is a full ushort at offsets 0–1, followed by five single bytes. That is 7 bytes of
        /// data, padded to 8 to keep the 2-byte alignment of Year.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_SET_TIME
        {
            public ushort Year;
            public byte Month;
            public byte Date;
            public byte Hour;
            public byte Minute;
            public byte Second;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_RD_IC
        {
            public byte ReaderNum;
            public byte SectorNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Key;
        }

        /// <summary>
        /// Padding shapes this layout: ReaderNum at 0, CardID aligned to offset 4, SectorNum at 8,
        /// Key at 9–14 and Block0–2Data at 15–62. That totals 63 bytes, rounded up to 64 for the
        /// 4-byte alignment of CardID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_WR_IC
        {
            public byte ReaderNum;
            public uint CardID;
            public byte SectorNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Key;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Block0Data;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Block1Data;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Block2Data;
        }

        /// <summary>
        /// TransData is always marshaled as all 128 bytes, whatever Translen holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_RS485_TRANS
        {
            public byte Translen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] TransData;
        }

        /// <summary>
        /// Unlike the other request structs, this one carries its payload as a raw pointer. The
        /// caller must pin the buffer (for example with fixed) for the whole TCP105_RS232Transmit
        /// call and keep TransDataLen, at most 255 as a byte, within that buffer. In a 32-bit
        /// process the pointer lands at offset 4, after the two bytes and two bytes of padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct STRUCT_RS232_TRANS
        {
            public byte ComNumber;
            public byte TransDataLen;
            public byte* TransDataBuff;           
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_LED_DISPLAY
        {
            public byte DisDataLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] DisData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_PLAY_VOICE
        {
            public byte VoiceNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] VoiceBuff;
        }

        /// <summary>
        /// Charge is aligned to offset 2 after CarType, making the struct 4 bytes, and as a ushort
        /// it cannot exceed 65535.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_PLAY_CHARGE
        {
            public byte CarType;
            public ushort Charge;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_PLAY_PERIOD
        {
            public ushort Year;
            public byte Month;
            public byte Day;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_IO_STATE
        {
            public byte IOStateData1;
            public byte IOStateData2;
            public byte IOStateData3;
            public byte IOStateData4;
        }

        /// <summary>
        /// Layout: Sequence at 0–1, padding, CardID at 4–7, CardType at 8, padding,
        /// StopEffectTimeYear at 10–11, month at 12, day at 13 and PlateNo at 14–25. That is 26
        /// bytes, rounded up to 28 for CardID's alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRUCT_CARD_LIST
        {
            public ushort Sequence;
            public uint CardID;
            public byte CardType;
            public ushort StopEffectTimeYear;
            public byte StopEffectTimeMonth;
            public byte StopEffectTimeDay;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] PlateNo;
        }

        /// <summary>
        /// Each delegate field is marshaled as a native function pointer, and a null field as a
        /// null pointer. Native code does not keep these delegates alive, so the instances stored
        /// here must stay referenced (for example from a static field) for as long as the library
        /// may call them. Otherwise the garbage collector can reclaim them and a later callback
        /// will fault.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CALLBACK_FUN
        {
            public ReadedCardNumber p_ReadedCardNumberCallBack;
            public ReadedICCard p_ReadedICCardCallBack;
            public WriteICReturn p_WriteICReturnCallBack;
            public EnteredICCard p_EnterICCardCallBack;
            public ExitedICCard p_ExitedICCardCallBack;
            public CtrUploadIDRecord p_CtrUploadIDRecordCallBack;
            public CtrUploadBarCode p_CtrUploadBarCodeCallBack;
            public CtrUploadIOState p_CtrUploadIOStateCallBack;
            public CtrUploadRS232Data p_CtrUploadRS232DataCallBack;
        }

        /// <summary>
        /// These delegates have no UnmanagedFunctionPointer attribute, so they use the platform
        /// default convention, which is stdcall on 32-bit Windows. Each call receives a ref to a
        /// message struct marshaled from the library's data for that event.
        /// </summary>
        public delegate void ReadedCardNumber(uint dwUser, ref CARD_NUMBER_MSG p_card_msg);

        public delegate void ReadedICCard(uint dwUser, ref IC_CARD_MSG p_ic_card_msg);

        public delegate void WriteICReturn(uint dwUser, ref WRITE_IC_RETURN p_write_ic_return);

        public delegate void EnteredICCard(uint dwUser, ref ENTERED_IC_CARD_MSG p_entered_ic_msg);

        public delegate void ExitedICCard(uint dwUser, ref EXITED_IC_CARD_MSG p_exited_ic_msg);

        public delegate void CtrUploadIDRecord(uint dwUser, ref ID_CARD_RECORD_MSG p_id_record_msg);

        public delegate void CtrUploadBarCode(uint dwUser, ref BAR_CODE_MSG p_bar_code_msg);

        public delegate void CtrUploadIOState(uint dwUser, ref IO_STATE_MSG p_io_state_msg);

        public delegate void CtrUploadRS232Data(uint dwUser, ref RS232_RECEIVED_DATA_MSG p_rs232_msg);


        /// <summary>
        /// In MSVC mangling, YG marks __stdcall, which only 32-bit builds emit, and the E after it
        /// is an unsigned char return, hence byte. K and PAD show the native parameters are an
        /// unsigned long and a char*, which match uint and the ANSI string.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_InitDll@@YGEKPAD@Z", ExactSpelling = true)]
        public static extern byte TCP105_InitDll(uint dwUser, string termIp);

        /// <summary>
        /// The StringBuilder is marshaled as an ANSI char* output buffer. Give it enough Capacity
        /// before the call, because no buffer size is passed to the native side.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_GetHostIP@@YGEPAEPAD@Z", ExactSpelling = true)]
        public static extern byte TCP105_GetHostIP([MarshalAs(UnmanagedType.LPStr)]StringBuilder host_ip, string termIP);

        /// <summary>
        /// Takes a raw pointer, so the caller needs an unsafe context and a local or fixed variable
        /// to receive the result.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_GetDllVersion@@YGEPAE@Z", ExactSpelling = true)]
        public unsafe static extern byte TCP105_GetDllVersion(uint* version);

        /// <summary>
        /// CALLBACK_FUN holds delegates, so the marshaler builds a native copy of the table for
        /// this call. See CALLBACK_FUN for why the delegates must outlive it.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_InitCallBack@@YGEKPAU_CALLBACK_FUN@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_InitCallBack(uint dwUser, ref CALLBACK_FUN p_call_back);

        /// <summary>
        /// Here and in the later controller calls, EE after PAD means sequence and time_out are
        /// unsigned char natively. Each is pushed as a 32-bit stdcall argument, but only the low
        /// byte is meaningful, so 300 arrives as 44.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ResetController@@YGEPADEE@Z", ExactSpelling = true)]
        public static extern byte TCP105_ResetController(string ctr_ip, uint sequence, uint time_out);

        /// <summary>
        /// ver_data is a blittable byte array, so it is pinned and native writes land in it
        /// directly. The caller allocates it, and its length is not passed.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ReadControllerVersion@@YGEPADEEPAE@Z", ExactSpelling = true)]
        public static extern byte TCP105_ReadControllerVersion(string ctr_ip, uint sequence, uint time_out, byte[] ver_data);

        /// <summary>
        /// The ref struct is copied to native memory before the call and copied back after it.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_DownLoadConfigInfo@@YGEPADEEPAUSTRUCT_SYS_CONFIG_INFO@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_DownLoadConfigInfo(string ctr_ip, uint sequence, uint time_out, ref STRUCT_SYS_CONFIG_INFO cofig_info);

        /// <summary>
        /// Takes term_ip with no sequence or time-out. The by-ref struct is copied back after the
        /// call, so fields written natively become visible to the caller.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ReadConfigInfo@@YGEPADPAUSTRUCT_SYS_CONFIG_INFO@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_ReadConfigInfo(string term_ip, ref STRUCT_SYS_CONFIG_INFO cofig_info);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_SetTime@@YGEPADEEPAUSTRUCT_SET_TIME@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_SetTime(string ctr_ip, uint sequence, uint time_out, ref STRUCT_SET_TIME time);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ReadICCard@@YGEPADEEPAUSTRUCT_RD_IC@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_ReadICCard(string ctr_ip, uint sequence, uint time_out, ref STRUCT_RD_IC struct_rd_ic);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_WriteICCard@@YGEPADEEPAUSTRUCT_WR_IC@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_WriteICCard(string ctr_ip, uint sequence, uint time_out, ref STRUCT_WR_IC struct_wr_ic);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_LedDisplay@@YGEPADEEPAUSTRUCT_LED_DISPLAY@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_LedDisplay(string ctr_ip, uint sequence, uint time_out, ref STRUCT_LED_DISPLAY led_dis);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_PlayVoice@@YGEPADEEPAUSTRUCT_PLAY_VOICE@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_PlayVoice(string ctr_ip, uint sequence, uint time_out, ref STRUCT_PLAY_VOICE voice);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_PlayCharge@@YGEPADEEPAUSTRUCT_PLAY_CHARGE@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_PlayCharge(string ctr_ip, uint sequence, uint time_out, ref STRUCT_PLAY_CHARGE charge);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_PlayPeriod@@YGEPADEEPAUSTRUCT_PLAY_PERIOD@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_PlayPeriod(string ctr_ip, uint sequence, uint time_out, ref STRUCT_PLAY_PERIOD period);

        /// <summary>
        /// The trailing G in the mangled name is an unsigned short, matching days.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_PlayPeriodDays@@YGEPADEEG@Z", ExactSpelling = true)]
        public static extern byte TCP105_PlayPeriodDays(string ctr_ip, uint sequence, uint time_out, ushort days);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_RS485Transmit@@YGEPADEEPAUSTRUCT_RS485_TRANS@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_RS485Transmit(string ctr_ip, uint sequence, uint time_out, ref STRUCT_RS485_TRANS trans);

        /// <summary>
        /// STRUCT_RS232_TRANS is blittable and is passed pinned as is; only the buffer its pointer
        /// refers to needs separate pinning by the caller.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_RS232Transmit@@YGEPADEEPAUSTRUCT_RS232_TRANS@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_RS232Transmit(string ctr_ip, uint sequence, uint time_out, ref STRUCT_RS232_TRANS rs232_trans);

        /// <summary>
        /// W4DISPENSER_CMD marks the native parameter as an enum, supplied here as a plain byte
        /// such as DISPENSER_RESET.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_CardDispenserControl@@YGEPADEEW4DISPENSER_CMD@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_CardDispenserControl(string ctr_ip, uint sequence, uint time_out, byte dispenser_cmd);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_CardCollectorControl@@YGEPADEEW4COLLECTOR_CMD@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_CardCollectorControl(string ctr_ip, uint sequence, uint time_out, byte collerctor_cmd);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_EnableTakeCardButton@@YGEPADEEE@Z", ExactSpelling = true)]
        public static extern byte TCP105_EnableTakeCardButton(string ctr_ip, uint sequence, uint time_out, byte value);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_WriteIO@@YGEPADEEE@Z", ExactSpelling = true)]
        public static extern byte TCP105_WriteIO(string ctr_ip, uint sequence, uint time_out, byte io_data);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ReadIO@@YGEPADEEPAUSTRUCT_IO_STATE@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_ReadIO(string ctr_ip, uint sequence, uint time_out, ref STRUCT_IO_STATE io_state);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_LightControl@@YGEPADEEW4LIGHT_CMD@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_LightControl(string ctr_ip, uint sequence, uint time_out, byte light_cmd);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_BarrierControl@@YGEPADEEW4BARRIER_CMD@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_BarrierControl(string ctr_ip, uint sequence, uint time_out, byte barrier_cmd);
        
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_RelayControl@@YGEPADEEW4RELAY_CMD@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_RelayControl(string ctr_ip, uint sequence, uint time_out, byte relay_cmd);

        /// <summary>
        /// Each call carries a single STRUCT_CARD_LIST record.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_LoadCardList@@YGEPADEEPAUSTRUCT_CARD_LIST@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_LoadCardList(string ctr_ip, uint sequence, uint time_out, ref STRUCT_CARD_LIST card_list);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ClearCardList@@YGEPADEE@Z", ExactSpelling = true)]
        public static extern byte TCP105_ClearCardList(string ctr_ip, uint sequence, uint time_out);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ClearRecordList@@YGEPADEE@Z", ExactSpelling = true)]
        public static extern byte TCP105_ClearRecordList(string ctr_ip, uint sequence, uint time_out);

        /// <summary>
        /// list_seq is an unsigned short natively (the G in the mangled name), and card_list is
        /// copied back after the call.
        /// </summary>
        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_ReadCardList@@YGEPADEEGPAUSTRUCT_CARD_LIST@@@Z", ExactSpelling = true)]
        public static extern byte TCP105_ReadCardList(string ctr_ip, uint sequence, uint time_out, ushort list_seq, ref STRUCT_CARD_LIST card_list);

        [DllImport("TCP102_SDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "?TCP102_DllExit@@YGEXZ", ExactSpelling = true)]
        public static extern byte TCP105_DllExit();
    }
}
