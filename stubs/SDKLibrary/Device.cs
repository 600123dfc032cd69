// Stands in for the LED screen vendor SDK (SDKLibrary): the D16 screen is a device we lack. A device
// keeps its files in a folder of its own (HDSDK_STORE/<device id>, else under the temp folder) and
// its program in program.xml there. Commands run in order on the thread pool and each answers
// through the manager's ResolvedInfoReport, as the device's reply would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SDKLibrary
{
    public class Device
    {
        const string ProgramFile = "program.xml";

        readonly HDCommunicationManager manager;
        readonly DeviceInfo info;
        readonly string folder;
        readonly object sync = new object();
        Task last = Task.FromResult(0);
        List<UploadFileInfo> uploads = new List<UploadFileInfo>();
        XElement program;

        internal Device(HDCommunicationManager manager, string deviceID)
        {
            this.manager = manager;
            info = new DeviceInfo { deviceID = deviceID, deviceModel = "D16", screenWidth = 128, screenHeight = 128 };
            string store = Environment.GetEnvironmentVariable("HDSDK_STORE");
            folder = Path.Combine(string.IsNullOrEmpty(store) ? Path.GetTempPath() : store, deviceID);
            Directory.CreateDirectory(folder);
            string programPath = Path.Combine(folder, ProgramFile);
            program = File.Exists(programPath) ? XElement.Load(programPath) : new XElement("screen");
        }

        public DeviceInfo GetDeviceInfo()
        {
            return info;
        }

        public static HFileType GetHFileType(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".gif":
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".bmp":
                    return HFileType.FILE_TYPE_IMAGE;
                case ".mp4":
                case ".avi":
                case ".mkv":
                case ".mov":
                case ".wmv":
                    return HFileType.FILE_TYPE_VIDEO;
                default:
                    return HFileType.FILE_TYPE_UNKNOWN;
            }
        }

        public void ReadbackFileList()
        {
            Answer(SdkMethod.kReadbackFileList, CmdType.kCmdAnswer, () =>
            {
                var list = new ReadbackFileListInfo();
                foreach (string path in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(path);
                    if (name == ProgramFile) continue;
                    long size = new FileInfo(path).Length;
                    HFileType type = GetHFileType(name);
                    list.fileList.Add(new FileSession
                    {
                        name = name,
                        size = size,
                        existSize = size,
                        type = type == HFileType.FILE_TYPE_IMAGE ? "image" : type == HFileType.FILE_TYPE_VIDEO ? "video" : "file"
                    });
                }
                return list;
            });
        }

        public void DeleteFile(List<string> fileNames)
        {
            // The names are taken now: the caller may empty its list right after this call.
            string[] names = fileNames.ToArray();
            Answer(SdkMethod.kRemoveFile, CmdType.kCmdAnswer, () =>
            {
                foreach (string name in names)
                {
                    File.Delete(Path.Combine(folder, name));
                }
                return null;
            });
        }

        public UploadFileInfo AddUploadFile(string filePath, bool updateInfo)
        {
            var file = new UploadFileInfo { localPath = filePath };
            lock (sync)
            {
                uploads.Add(file);
            }
            return file;
        }

        // Copies each file added since the last start into the device folder; each copy answers
        // kFileEndAnswer.
        public void StartUploadFile()
        {
            List<UploadFileInfo> files;
            lock (sync)
            {
                files = uploads;
                uploads = new List<UploadFileInfo>();
            }
            foreach (UploadFileInfo file in files)
            {
                Answer(SdkMethod.kUploadFile, CmdType.kFileEndAnswer, () =>
                {
                    File.Copy(file.localPath, Path.Combine(folder, Path.GetFileName(file.localPath)), true);
                    return file;
                });
            }
        }

        // Removes the program of that guid; returns the device's program XML as it then stands.
        public string DeleteDeviceProgram(HdProgram hdProgram)
        {
            string xml;
            lock (sync)
            {
                program.Elements("program").Where(p => (string)p.Attribute("guid") == hdProgram.param.guid).Remove();
                xml = program.ToString();
            }
            SaveProgram(SdkMethod.kDeleteProgram, xml);
            return xml;
        }

        // A new screen replaces the device's programs; otherwise its programs replace those of the
        // same guid. Returns the device's program XML as it then stands.
        public string SendScreen(HdScreen screen)
        {
            string xml;
            lock (sync)
            {
                XElement sent = screen.ToXml();
                if (!screen.param.isNewScreen)
                {
                    var guids = sent.Elements("program").Select(p => (string)p.Attribute("guid")).ToList();
                    var kept = program.Elements("program").Where(p => !guids.Contains((string)p.Attribute("guid")));
                    sent.AddFirst(kept);
                }
                program = sent;
                xml = program.ToString();
            }
            SaveProgram(SdkMethod.kAddProgram, xml);
            return xml;
        }

        internal void Heartbeat()
        {
            Answer(SdkMethod.kHeartbeat, CmdType.kTcpHeartbeatAnswer, () => null);
        }

        void SaveProgram(SdkMethod method, string xml)
        {
            Answer(method, CmdType.kCmdAnswer, () =>
            {
                File.WriteAllText(Path.Combine(folder, ProgramFile), xml);
                return null;
            });
        }

        // Queues the work after the device's earlier commands; its answer carries kFailed when the
        // device storage could not be read or written.
        void Answer(SdkMethod method, CmdType cmdType, Func<object> work)
        {
            lock (sync)
            {
                last = last.ContinueWith(t =>
                {
                    var ri = new ResolveInfo { ownerDevice = this, method = method.ToString(), cmdType = cmdType, errorCode = ErrorCode.kSuccess };
                    try
                    {
                        ri.returnInfo = work();
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        ri.errorCode = ErrorCode.kFailed;
                    }
                    manager.Report(this, ri);
                }, TaskScheduler.Default);
            }
        }
    }
}
