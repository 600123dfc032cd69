// Stands in for the LED screen vendor SDK (SDKLibrary): the D16 screen is a device we lack. These are
// the device's description and the answers it gives to the commands of Device.
using System.Collections.Generic;

namespace SDKLibrary
{
    public class DeviceInfo
    {
        public string deviceID;
        public string deviceModel;
        public int screenWidth;
        public int screenHeight;
    }

    public enum CmdType
    {
        kCmdAnswer,
        kFileEndAnswer,
        kTcpHeartbeatAnswer
    }

    public enum ErrorCode
    {
        kSuccess,
        kFailed
    }

    public enum HFileType
    {
        FILE_TYPE_UNKNOWN,
        FILE_TYPE_IMAGE,
        FILE_TYPE_VIDEO
    }

    // The command an answer belongs to; it prints as the method name that the answer carries.
    public sealed class SdkMethod
    {
        public static readonly SdkMethod kReadbackFileList = new SdkMethod("GetFiles");
        public static readonly SdkMethod kRemoveFile = new SdkMethod("DeleteFiles");
        public static readonly SdkMethod kSetTransfrom = new SdkMethod("SetTransform");
        public static readonly SdkMethod kGetVersion = new SdkMethod("GetVersion");
        internal static readonly SdkMethod kUploadFile = new SdkMethod("UploadFile");
        internal static readonly SdkMethod kDeleteProgram = new SdkMethod("DeleteProgram");
        internal static readonly SdkMethod kAddProgram = new SdkMethod("AddProgram");
        internal static readonly SdkMethod kHeartbeat = new SdkMethod("Heartbeat");

        readonly string name;

        SdkMethod(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class ResolveInfo
    {
        public Device ownerDevice;
        public string method;
        public CmdType cmdType;
        public ErrorCode errorCode;
        public object returnInfo;
    }

    public class ReadbackFileListInfo
    {
        public List<FileSession> fileList = new List<FileSession>();
    }

    public class FileSession
    {
        public string name;
        public string type;
        public long size;
        public long existSize;
    }

    public class UploadFileInfo
    {
        internal string localPath;
    }

    // The answers of kSetTransfrom and kGetVersion; this stand-in is never asked for them.
    public class ServerInfo
    {
    }

    public class EthernetInfo
    {
    }
}
