/*
 * Tracks LED screens of model "D16" found on the local network and drives each one through chains
 * of SDK requests, where each step starts when the answer to the previous one arrives. The
 * communication manager scans the LAN, and its MsgReport and ResolvedInfoReport events fill the
 * devicesDic registry and advance per-screen step counters. On first sight a screen is cleared
 * once: its file list is read back, the listed images are deleted, then the single program is
 * deleted. Display draws text into the screen's image and runs delete-file, upload, then
 * send-program. A four-minute timer, restarted on each successful heartbeat answer, scans the LAN
 * again if answers stop. Init must run first, because comMgr is created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using SDKLibrary;
using System.IO;
using System.Drawing;


namespace PMS105CL
{
    public class D16Communicator
    {
        /// <summary>
        /// Raised with the device id and its entry when a D16 screen is first registered by
        /// MsgReport, when a pending GetScreenInfo callback is confirmed, and for every entry by
        /// TriggerListChanged.
        /// </summary>
        public ON_DEVICE_LIST_CHANGED OnDeviceListChanged;
        /// <summary>
        /// Keyed by the SDK deviceID; an entry is created either by MsgReport or by GetScreenInfo
        /// before the screen has reported, and it carries the clear and display step counters.
        /// </summary>
        public Dictionary<string, D16ScreenInfo> devicesDic = new Dictionary<string, D16ScreenInfo>();

        /// <summary>
        /// Created in Init on first call and reused on later calls.
        /// </summary>
        HDCommunicationManager comMgr = null;

        UploadFileInfo currentFileInfo = null;
        /// <summary>
        /// Fixed program id used both to delete and to send the program, so each send targets the
        /// same single program on the screen.
        /// </summary>
        String SingleProgramGUID = "dda6eab1-d5ef-4c1c-be4c-fcc3da131cc4";
        /// <summary>
        /// Generated once per communicator, so every SendImageProgram from this instance reuses the
        /// same area and image item ids.
        /// </summary>
        String AreaGUID = Guid.NewGuid().ToString();
        String AreaImageItemGUID = Guid.NewGuid().ToString();

        /// <summary>
        /// Collects the XML strings returned by DeleteDeviceProgram and SendScreen; entries are
        /// appended and never removed here.
        /// </summary>
        public List<string> LastXmlResponse = new List<string>();

        /// <summary>
        /// Pending re-scan timer; Awake clears the previous one before setting a new one.
        /// </summary>
        private Timeout deviceTimeout = null;
        private int awakeCounter = 0;

        /// <summary>
        /// Default scan target, overwritten by Init and reused by the re-scan timer in Awake.
        /// </summary>
        private string ip = "203.0.113.8";
        private int port = 9526;

        public D16Communicator()
        {
        }

        /// <summary>
        /// Returns the first port from startingPort upward that no active UDP listener on this
        /// machine uses. Example: with listeners on 9526 and 9527 and the default start, it returns
        /// 9528.
        /// </summary>
        public static int GetAvailableUdpPort(int startingPort = 9526)
        {
            var usedPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(p => p.Port).ToList();

            for (int port = startingPort; port <= 65535; port++)
            {
                if (!usedPorts.Contains(port))
                {
                    return port;
                }
            }
            // Reached only when every port from startingPort through 65535 is in use.
            return 0;
        }

        /// <summary>
        /// Stores the target for later re-scans, then starts scanning; results arrive only through
        /// the two handlers hooked below.
        /// </summary>
        public void Init(string ip = "203.0.113.8", int port = 9526)
        {
            this.ip = ip;
            this.port = port;
            SimpleLog.Log($"Communicator.Init.manager({(comMgr is null?"non":"ready")})", SimpleLog.Severity.Info);
            if (comMgr is null)
            {
                comMgr = new SDKLibrary.HDCommunicationManager();
            }
            SimpleLog.Log($"Communicator.Init.hook-wires", SimpleLog.Severity.Info);
            // Handlers are removed before they are added, so calling Init again delivers each
            // report once.
            comMgr.MsgReport -= MsgReport;
            comMgr.ResolvedInfoReport -= ResolvedInfoReport;
            comMgr.MsgReport += MsgReport;
            comMgr.ResolvedInfoReport += ResolvedInfoReport;
            SimpleLog.Log($"Communicator.Init.scanning", SimpleLog.Severity.Info);
            // Each D16 that answers reaches MsgReport as "online", which registers it and starts
            // its one-time clear.
            comMgr.StartScanLANDevice(this.ip, this.port);
        }

        public void Stop()
        {
            // Does nothing before Init, since comMgr is still null then.
            SimpleLog.Log($"Stop: cmd({(comMgr != null)})", SimpleLog.Severity.Info);
            if (comMgr != null)
            {
                comMgr.Stop();
            }
        }

        public void InforceScreenDimesions(string deviceId, int w, int h)
        {
            D16ScreenInfo dev;
            devicesDic.TryGetValue(deviceId, out dev);
        }

        /// <summary>
        /// Acts only for a known, online screen: clears its image, draws the text through
        /// WriteLine, starts the upload chain and returns the bitmap from WriteLine. Otherwise it
        /// returns null and sends nothing. The return comes before the screen shows the image,
        /// because the remaining steps run on later SDK answers.
        /// </summary>
        public Bitmap Display(String deviceId, string text, int fontId, int fontSize, Color color, Text_ALIGN align, int tempId, int sepMargin, int allMargin, int lnWidth)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                if (dev.isOnLine)
                {
                    D16ScreenImage screenImage = dev.ScreenImg;
                    screenImage.Clear();
                    Bitmap ret = screenImage.WriteLine(text, fontId, fontSize, color, align, tempId, sepMargin, allMargin, lnWidth);
                    Display(deviceId);
                    return ret;
                }
            }
            return null;
        }

        public void Display(string deviceId)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                // Leaves displayStep at 1, the value ContinueDisplaying expects for the
                // DeleteFiles answer. Unlike the overload above, this does not check isOnLine.
                dev.displayStep = 0;
                dev.isDisplaying = true;
                dev.displayStep++;
                String fileName = Path.GetFileName(dev.ScreenImg.screenImageFilePath);
                // Deletes any older copy of the same file name on the screen; its answer starts
                // step 1 of the chain.
                ClearImageFile(deviceId, fileName);
                Awake(comMgr);
            }
        }

        /// <summary>
        /// Handles each answer 100 ms after it arrives, passing ri to the timer. Step 1 with
        /// DeleteFiles starts the upload (step 2). Step 2 with a kFileEndAnswer from any other
        /// method sends the program (step 3). Step 3 with AddProgram resets the step to 0 and
        /// clears isDisplaying. An answer that does not match the current step changes nothing, so
        /// a late or repeated answer cannot skip a step.
        /// </summary>
        private void ContinueDisplaying(ResolveInfo ri)
        {
            Timeout.Set(100, param =>
            {
                ResolveInfo resolveInfo = (ResolveInfo)param;
                D16ScreenInfo dev;
                if (devicesDic.TryGetValue(resolveInfo.ownerDevice.GetDeviceInfo().deviceID, out dev)){
                    if (dev.isDisplaying)
                    {
                        var status = resolveInfo.errorCode.ToString().Equals("kSuccess");
                        switch (resolveInfo.method)
                        {
                            case "DeleteProgram":
                                /* even failed still we should continue with upload */
                                break;
                            case "DeleteFiles":
                                if (dev.displayStep != 1) break;
                                dev.displayStep++;
                                UploadImage(ri.ownerDevice.GetDeviceInfo().deviceID, dev.ScreenImg.screenImageFilePath);
                                break;
                            // The default branch catches every method except the three named ones,
                            // wherever it sits in the switch.
                            default:
                                if ("kFileEndAnswer" != resolveInfo.cmdType.ToString()) break;
                                if (dev.displayStep != 2) break;
                                dev.displayStep++;
                                String fileName = Path.GetFileName(dev.ScreenImg.screenImageFilePath);
                                SendImageProgram(ri.ownerDevice.GetDeviceInfo().deviceID, fileName);
                                break;
                            case "AddProgram":
                                /* Finished flag */
                                if (dev.displayStep == 3)
                                {
                                    dev.displayStep = 0;
                                    dev.isDisplaying = false;
                                }
                                break;
                        }
                    }
                }
                return 0;
            }, ri);
        }

        /// <summary>
        /// Linear search over the manager's device list; null when the id is absent, and every
        /// caller then returns without sending. Needs comMgr to be set.
        /// </summary>
        SDKLibrary.Device GetDeviceByID(string deviceID)
        {
            foreach (var device in comMgr.GetDevices())
            {
                if (deviceID.Equals(device.GetDeviceInfo().deviceID))
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// clearStep is never reset in this file, so a screen that goes offline and online again is
        /// not cleared a second time. Step 1 asks for the file list.
        /// </summary>
        void ClearDeviceOnce(string deviceId)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                if (dev.clearStep == 0)
                {
                    dev.clearStep++;
                    ReadDeviceImages(deviceId);
                }
            }
        }

        /// <summary>
        /// Runs without a delay, unlike ContinueDisplaying. A readback answer at step 1 deletes the
        /// images (step 2); a kRemoveFile answer at step 2 deletes the program (step 3, the last).
        /// The two checks test different methods, so one answer advances at most one step.
        /// </summary>
        void ContinueClearDeviceOnce(ResolveInfo ri)
        {
            var deviceId = ri.ownerDevice.GetDeviceInfo().deviceID;
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev)){

                if (ri.method == SdkMethod.kReadbackFileList.ToString() && dev.clearStep == 1)
                {
                    dev.clearStep++;
                    RemoveDeviceImages(deviceId);
                }

                if (ri.method == SdkMethod.kRemoveFile.ToString() && dev.clearStep == 2)
                {
                    dev.clearStep++;
                    RemoveDeviceProgram(deviceId);
                }
            }
        }


        /// <summary>
        /// Raises the event for every entry, including entries added by GetScreenInfo whose screen
        /// has not reported yet.
        /// </summary>
        public void TriggerListChanged()
        {
            D16ScreenInfo dev;

            foreach (var deviceId in devicesDic.Keys)
            {
                devicesDic.TryGetValue(deviceId, out dev);
                OnDeviceListChanged?.Invoke(deviceId, dev);
            }
        }

        /// <summary>
        /// Only "online" and "offline" messages from D16 devices change state; all other messages
        /// are only logged. A known id gets its state updated and raises the event only when
        /// ConfirmCallbackOnce returns true. A new id is added and always raises the event.
        /// ClearDeviceOnce is called for both messages.
        /// </summary>
        private void MsgReport(Device device, string msg)
        {
            // device may be null here; the null-conditional keeps the log line from throwing
            // before the null check below.
            SimpleLog.Log("ScreenMessage: Scree(" + device?.GetDeviceInfo().deviceID + ") Message(" + msg + ")", SimpleLog.Severity.Info);
            var isOnLine = (msg == "online");
            if (msg == "online" || msg == "offline")
            {
                if (device != null)
                {
                    var info = device.GetDeviceInfo();
                    if (info.deviceModel.Equals("D16"))
                    {
                        var deviceId = info.deviceID;
                        D16ScreenInfo dev;

                        if (devicesDic.TryGetValue(deviceId, out dev))
                        {
                            /* next ~ we update online state; a screen met through GetScreenInfo is cleared once */
                            dev.isOnLine = isOnLine;
                            dev.deviveInfo = info;
                            ClearDeviceOnce(deviceId);
                            if (dev.ConfirmCallbackOnce())
                            {
                                OnDeviceListChanged?.Invoke(deviceId, dev);
                            }
                        }
                        else
                        {
                            dev = new D16ScreenInfo();
                            dev.screenID = deviceId;
                            dev.isOnLine = isOnLine;
                            dev.deviveInfo = info;
                            devicesDic.Add(deviceId, dev);
                            /* New here means we were fresh awake from power camp new screen as well */
                            ClearDeviceOnce(deviceId);
                            OnDeviceListChanged?.Invoke(deviceId, dev);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles every SDK answer. Answers from ids not in devicesDic are dropped. A file-list
        /// readback adds the names of complete image files to dev.imagesList without duplicates.
        /// The answer then goes to the heartbeat, clear and display continuations.
        /// </summary>
        private void ResolvedInfoReport(Device device, ResolveInfo ri)//接收设备的响应
        {
            var deviceId = device.GetDeviceInfo().deviceID;
            SimpleLog.Log($"ScreenReport: screen({deviceId}) method({ri.method})", SimpleLog.Severity.Info);
            D16ScreenInfo dev;

            if (!devicesDic.TryGetValue(deviceId, out dev))
            {
                /* Think we don't need this, We've already received online response */
                return;
            }
            if (ri.method == SdkMethod.kSetTransfrom.ToString())
            {
                ServerInfo info = (ServerInfo)ri.returnInfo;
            }
            else if (ri.method == SdkMethod.kGetVersion.ToString())
            {
                var version = (EthernetInfo)ri.returnInfo;
            }
            else if (ri.method == SdkMethod.kReadbackFileList.ToString())
            {
                if (ri.returnInfo is ReadbackFileListInfo)
                {
                    ReadbackFileListInfo info = (ReadbackFileListInfo)ri.returnInfo;
                    foreach (FileSession fileSession in info.fileList)
                    {
                        // These two names never enter imagesList, so RemoveDeviceImages does not
                        // delete them.
                        if (fileSession.name == "config.xml" || fileSession.name == "fpga.xml") continue;
                        // A file counts as complete only when existSize equals size and size is
                        // above zero. Example: size 2048 with existSize 1024 is logged as a size
                        // error and not listed; size 0 is skipped without a log.
                        if (fileSession.existSize != fileSession.size || fileSession.size == 0L)
                        {
                            if (fileSession.existSize < fileSession.size && fileSession.size > 0L)
                            {
                                SimpleLog.Log($"FileSesion: file size error | {fileSession.existSize} / {fileSession.size}", SimpleLog.Severity.Info);
                            }
                        }
                        else
                        {
                            if (fileSession.type == "image" || fileSession.type == "tempImage")
                            {
                                // Both the reported type and the type derived from the file name
                                // must say image before the name is kept.
                                if (Device.GetHFileType(fileSession.name) == HFileType.FILE_TYPE_IMAGE)
                                {
                                    var imageName = fileSession.name;
                                    if (dev.imagesList.IndexOf(imageName) < 0)
                                    {
                                        dev.imagesList.Add(imageName);
                                    }
                                }
                            }
                            if (fileSession.type == "video" || fileSession.type == "tempVideo")
                            {
                                if (Device.GetHFileType(fileSession.name) == HFileType.FILE_TYPE_VIDEO)
                                {
                                    var videoName = fileSession.name;
                                }
                            }
                        }
                    }
                }
            }

            SimpleLog.Log($"SCR: {deviceId}" +
                " " + ri.method +
                " " + ri.cmdType.ToString() +
                " " + ri.errorCode.ToString(),
                SimpleLog.Severity.Info);

            // Runs after imagesList has been filled, so a readback answer at clear step 1 deletes
            // the names found in that same answer.
            ContinueHeartbeat(ri);
            ContinueClearDeviceOnce(ri);
            ContinueDisplaying(ri);
        }

        private void ContinueHeartbeat(ResolveInfo ri)
        {
            var deviceId = ri.ownerDevice.GetDeviceInfo().deviceID;
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {

                // Only a successful heartbeat answer restarts the timer, so four minutes without
                // one lets the re-scan fire.
                if (ri.cmdType.ToString().Equals("kTcpHeartbeatAnswer")
                    && ri.errorCode.ToString().Equals("kSuccess")) {

                    /* Every 4 min should send a heartbeat */
                    Awake(comMgr);
                }
            }
        }

        /* Awake must be called in order to start heartbeat if it is slept since last 4 min */
        public void Awake(HDCommunicationManager cmd_mgr)
        {
            // Also called by Display, so starting a display restarts the four-minute wait.
            SimpleLog.Log($"Screen: awake({awakeCounter++})", SimpleLog.Severity.Info);
            if (deviceTimeout != null)
            {
                deviceTimeout.Clear();
            }
            // Fires after 240000 ms unless cleared by a later Awake, then scans again with the
            // stored ip and port, using the manager passed as param.
            deviceTimeout = Timeout.Set(1000 * 60 * 4, param =>
            {
                SimpleLog.Log("Screen heart beat stops 4 minutes ago!. Re-scan local network <only once>.", SimpleLog.Severity.Info);
                HDCommunicationManager comMgr = (HDCommunicationManager)param;
                comMgr.StartScanLANDevice(this.ip, this.port);
                return 0;
            }, cmd_mgr);
        }

        /***********************************************/
        //0 Upload Cycle Order
        /*********************************************/
        void ReadDeviceImages(string deviceId)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {

                Device device = GetDeviceByID(dev.screenID);
                if (device is null) return;

                // The answer comes back to ResolvedInfoReport as kReadbackFileList.
                device.ReadbackFileList();
            }
        }

        //1 Clear Upload Cycle
        void RemoveDeviceImages(string deviceId)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                SimpleLog.Log($"RemoveDeviceImages: " + dev.screenID, SimpleLog.Severity.Info);

                Device device = GetDeviceByID(dev.screenID);
                if (device is null) return;

                // Deletes every image name collected from the readback, then empties the list for
                // the next readback.
                device.DeleteFile(dev.imagesList);
                dev.imagesList.Clear();
            }
        }
        /***********************************************/

        void ClearImageFile(string deviceId, String fileName)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                SimpleLog.Log($"ClearImageFile: " + deviceId, SimpleLog.Severity.Info);

                Device device = GetDeviceByID(deviceId);
                if (device is null) return;
                // Deletes one file by name; the DeleteFiles answer drives display step 1.
                List<string> pics = new List<string>();
                pics.Add(fileName);
                device.DeleteFile(pics);
                currentFileInfo = null;
            }
        }

        /// <summary>
        /// Queues the file at its full path with updateInfo false, keeps the returned info on the
        /// entry and starts the transfer. Its kFileEndAnswer drives display step 2.
        /// </summary>
        void UploadImage(string deviceId, string FileName)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                /*********************************/
                Device device = GetDeviceByID(deviceId);
                if (device is null) return;

                bool updateInfo = false;
                dev.currentFileInfo = device.AddUploadFile(FileName, updateInfo);
                device.StartUploadFile();
            }
        }

        /// <summary>
        /// Final step of the clear chain: deletes the program that has the fixed program id and
        /// records the returned XML.
        /// </summary>
        void RemoveDeviceProgram(string deviceId)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                SimpleLog.Log($"RemoveDeviceProgram: " + dev.screenID, SimpleLog.Severity.Info);

                Device device = GetDeviceByID(dev.screenID);
                if (device is null) return;


                var programParam = new ProgramParam();
                programParam.guid = SingleProgramGUID;
                HdProgram program = new HdProgram(programParam);

                String xml = device.DeleteDeviceProgram(program);
                LastXmlResponse.Add(xml);
            }
        }

        /// <summary>
        /// Builds a new screen holding one normal program with the fixed id, one area and one image
        /// item showing the uploaded file by name, with no in or out effect. The AddProgram answer
        /// ends the display chain.
        /// </summary>
        void SendImageProgram(String deviceId, String imageName)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(deviceId, out dev))
            {
                Device device = GetDeviceByID(deviceId);
                if (device is null) return;

                HdScreen screen = new HdScreen(new ScreenParam
                {
                    isNewScreen = true
                });
                HdProgram newProgram = new HdProgram(new ProgramParam
                {
                    @type = ProgramType.kNormalProgram,
                    guid = SingleProgramGUID
                });
                screen.Programs.Add(newProgram);

                AreaParam param = new AreaParam();
                param.x = 0;
                param.y = 0;
                // The area takes the size the device reports, so the image covers the whole panel.
                param.width = device.GetDeviceInfo().screenWidth;
                param.height = device.GetDeviceInfo().screenHeight;
                param.guid = AreaGUID;
                HdArea area = newProgram.AddArea(param);

                ImageAreaItemParam iap = new ImageAreaItemParam();
                iap.guid = AreaImageItemGUID;
                iap.file = imageName;
                iap.effect.inEffet = EffectType.kNoneInEffect;
                iap.effect.outEffet = EffectType.kNoneOutEffect;
                iap.effect.inSpeed = 4;
                iap.effect.outSpeed = 4;
                iap.effect.duration = 3;
                area.AddImage(iap);

                var xml = device.SendScreen(screen);
                LastXmlResponse.Add(xml);

            }
        }

        /// <summary>
        /// Registers a callback for a screen id. For a known online screen it is confirmed at once.
        /// For a known offline one it waits for MsgReport. An unknown id gets a new offline entry
        /// holding the callback; when "online" arrives, MsgReport takes the known-id branch, clears
        /// the screen once and confirms the callback.
        /// </summary>
        public void GetScreenInfo(String screeID, Action<object> callback)
        {
            D16ScreenInfo dev;
            if (devicesDic.TryGetValue(screeID, out dev))
            {
                SimpleLog.Log($"GetScreenInfo: screeID({screeID}) found({(dev.isOnLine?"online":"offline")})", SimpleLog.Severity.Info);
                dev.SetCallback(callback);
                if (dev.isOnLine)
                {
                    dev.ConfirmCallbackOnce();
                }
            }
            else
            {
                SimpleLog.Log($"GetScreenInfo: screeID({screeID}) found(non, add-dic) ", SimpleLog.Severity.Info);
                dev = new D16ScreenInfo(callback);
                dev.screenID = screeID;
                devicesDic.Add(screeID, dev);
            }
        }
    }


}
