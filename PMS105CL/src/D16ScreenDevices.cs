/*
 * Tracks D16-model screens found on the LAN through an HDCommunicationManager and moves each one
 * through step-based command sequences driven by device replies. Init starts the scan, and
 * MsgReport adds or updates a D16ScreenInfo in devicesDic for each online or offline report. A
 * newly seen screen is cleared once: its file list is read back, the valid images are deleted,
 * then the single program is deleted. Display deletes the old image file, and later replies
 * advance the screen's displayStep to upload the new image and then send a one-image program.
 * Successful heartbeat answers and each Display call restart a four-minute watchdog that rescans
 * the network.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DataClasses;
using SDKLibrary;

namespace PMS105CL
{
    public class D16ScreenDevices
    {
        /// <summary>
        /// Raised with the device ID and its D16ScreenInfo when MsgReport first adds a screen, or
        /// when ConfirmCallbackOnce returns true for an entry that already existed.
        /// </summary>
        public ON_DEVICE_LIST_CHANGED OnDeviceListChanged;

        /// <summary>
        /// Keyed by device ID. Entries come from MsgReport for D16 devices or as placeholders from
        /// GetScreenInfo; no method of this class removes them, so offline screens stay with
        /// isOnLine false.
        /// </summary>
        public Dictionary<string, D16ScreenInfo> devicesDic = new Dictionary<string, D16ScreenInfo>();
        private HDCommunicationManager comMgr;
        private UploadFileInfo currentFileInfo;

        /// <summary>
        /// Fixed program GUID shared by RemoveDeviceProgram and SendImageProgram, so the clear
        /// sequence deletes the same program ID that display later sends.
        /// </summary>
        private string SingleProgramGUID = "dda6eab1-d5ef-4c1c-be4c-fcc3da131cc4";
        /// <summary>
        /// Generated once per instance and reused by every SendImageProgram call, so each program
        /// sent carries the same area and image item identifiers.
        /// </summary>
        private string AreaGUID = Guid.NewGuid().ToString();
        private string AreaImageItemGUID = Guid.NewGuid().ToString();

        /// <summary>
        /// Reply XML strings in call order: one from Init, then one per RemoveDeviceProgram and
        /// SendImageProgram call; this class only appends to it.
        /// </summary>
        public List<string> LastXmlResponse = new List<string>();
        /// <summary>
        /// Watchdog from the latest Awake call, kept so the next Awake can clear it before setting
        /// a new one.
        /// </summary>
        private Timeout deviceTimeout;

        public D16ScreenDevices()
        {


        }

        public void Init()
        {
            // The manager is created on the first call only and reused afterwards.
            if (comMgr == null)
            {
                comMgr = new HDCommunicationManager();
            }
            // The handlers are attached before scanning starts, so the first reports are received.
            comMgr.MsgReport += MsgReport;
            comMgr.ResolvedInfoReport += ResolvedInfoReport;
            comMgr.StartScanLANDevice();

            var sSwitchTimeInfo = new SwitchTimeInfo();
            LastXmlResponse.Add(sSwitchTimeInfo.SetSwitchTimeInfoToXml(""));

        }

        public void Stop()
        {
            // Logs whether a manager exists; a Stop before Init only logs.
            SimpleLog.Log($"Stop: cmd({comMgr != null})", SimpleLog.Severity.Info, true);

            comMgr?.Stop();
        }


        /// <summary>
        /// Forwards the size only for a known, online screen; unknown or offline IDs are ignored
        /// silently.
        /// </summary>
        public void InforceScreenDimesions(string deviceId, int w, int h)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                if (screen.isOnLine)
                {
                    screen.InforceScreenDimesions(w, h);
                }
            }
        }

        /// <summary>
        /// Renders the text into the screen's image, starts the upload sequence through
        /// Display(deviceId) and returns the bitmap from WriteLine; returns null for an unknown or
        /// offline screen.
        /// </summary>
        public System.Drawing.Bitmap Display(string deviceId, string text, int fontId, int fontSize, System.Drawing.Color color, Text_ALIGN align, int tempId, int sepMargin, int allMargin, int lnWidth)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                if (screen.isOnLine)
                {
                    var img = screen.ScreenImg;
                    img.Clear();
                    var bm = img.WriteLine(text, fontId, fontSize, color, align, tempId, sepMargin, allMargin, lnWidth);
                    Display(deviceId);
                    return bm;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the display sequence at step 1 by deleting the current image file on the device.
        /// Unlike the text overload, this one does not check isOnLine.
        /// </summary>
        public void Display(string deviceId)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                // Reset before the increment, so a sequence already in progress restarts from step
                // 1 instead of continuing.
                screen.displayStep = 0;
                screen.isDisplaying = true;
                screen.displayStep++;

                // Only the file name is sent for deletion: a path such as out/screen.png gives
                // screen.png.
                String currentScreenImageFileName = Path.GetFileName(screen.ScreenImg.screenImageFilePath);

                ClearImageFile(deviceId, currentScreenImageFileName);
                // Restarts the four-minute watchdog, so a display request counts as activity.
                Awake(comMgr);
            }
        }

        /// <summary>
        /// Checks the reply 100 ms after it arrives, in the Timeout callback, with the reply passed
        /// as the parameter. A step advances only when the reply matches the step the screen waits
        /// for; replies out of order, or for a screen not displaying, change nothing.
        /// </summary>
        private void ContinueDisplaying(ResolveInfo ri)
        {
            Timeout.Set(100, (param) =>
            {
                ResolveInfo info = (ResolveInfo)param;
                D16ScreenInfo screen = null;
                if (devicesDic.TryGetValue(info.ownerDevice.GetDeviceInfo().deviceID, out screen))
                {
                    if (screen.isDisplaying)
                    {
                        switch (info.method)
                        {
                            // DeleteProgram replies, such as the one from the clear sequence,
                            // leave the display steps alone.
                            case "DeleteProgram":
                                break;
                            case "DeleteFiles":
                                // Step 1 is set by Display; the reply to deleting the old image
                                // triggers the upload of the new one.
                                if (screen.displayStep == 1)
                                {
                                    screen.displayStep++;
                                    this.UploadImage(ri.ownerDevice.GetDeviceInfo().deviceID, screen.ScreenImg.screenImageFilePath);
                                }
                                break;
                            case "AddProgram":
                                // Step 3 means the program was sent; its AddProgram reply ends the
                                // sequence and clears isDisplaying.
                                if (screen.displayStep == 3)
                                {
                                    screen.displayStep = 0;
                                    screen.isDisplaying = false;
                                }
                                break;
                            default:
                                string type = info.cmdType.ToString();

                                // Upload completion is recognised by the command type name rather
                                // than the method; step 2 means an upload is in flight.
                                if (type == "kFileEndAnswer")
                                {
                                    if (screen.displayStep == 2)
                                    {
                                        screen.displayStep++;
                                        String image = Path.GetFileName(screen.ScreenImg.screenImageFilePath);
                                        SendImageProgram(ri.ownerDevice.GetDeviceInfo().deviceID, image);
                                    }

                                }
                                break;
                        }
                    }
                }
                return 0;
            }, ri);
        }


        /// <summary>
        /// Linear search of the manager's current device list; returns null when the ID is not
        /// listed, and every caller then returns without sending a command.
        /// </summary>
        private Device GetDeviceByID(string deviceID)
        {
            foreach (Device device in comMgr.GetDevices())
            {
                string id = device.GetDeviceInfo().deviceID;

                if (deviceID.Equals(id))
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the clear sequence only while clearStep is 0, so repeated online reports clear a
        /// D16ScreenInfo entry at most once. If the device is not found in ReadDeviceImages,
        /// clearStep stays at 1 and no later reply advances it.
        /// </summary>
        private void ClearDeviceOnce(string deviceId)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                if (screen.clearStep == 0)
                {
                    screen.clearStep++;
                    ReadDeviceImages(deviceId);
                }
            }
        }
        /// <summary>
        /// The file list reply at step 1 deletes the collected images (step 2), and the DeleteFile
        /// reply at step 2 deletes the program (step 3); at step 3 nothing further happens for that
        /// screen.
        /// </summary>
        private void ContinueClearDeviceOnce(ResolveInfo ri)
        {
            string id = ri.ownerDevice.GetDeviceInfo().deviceID;

            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(id, out screen))
            {
                if (ri.method == SdkMethod.ReadbackFileList.ToString() && screen.clearStep == 1)
                {
                    screen.clearStep++;
                    RemoveDeviceImages(id);
                }
                // A reply has a single method, so one reply cannot advance both steps even though
                // the first block has just set clearStep to 2.
                if (ri.method == SdkMethod.DeleteFile.ToString() && screen.clearStep == 2)
                {
                    screen.clearStep++;
                    RemoveDeviceProgram(id);
                }
            }
        }

        private void MsgReport(Device device, string msg)
        {
            // Only "online" and "offline" messages from D16 devices are handled; other messages
            // and models are ignored.
            bool isOnLine = msg == "online";

            if (msg == "online" || msg == "offline")
            {
                if (device != null)
                {
                    DeviceInfo info = device.GetDeviceInfo();
                    if (info.deviceModel.Equals("D16"))
                    {
                        string id = info.deviceID;
                        D16ScreenInfo D16Info = null;
                        // On the first report for an ID, the entry is added before ClearDeviceOnce
                        // so the lookups there find it, and listeners are told afterwards.
                        if (!devicesDic.TryGetValue(id, out D16Info))
                        {
                            D16Info = new D16ScreenInfo();
                            D16Info.screenID = id;
                            D16Info.isOnLine = isOnLine;
                            D16Info.deviveInfo = info;
                            devicesDic.Add(id, D16Info);
                            ClearDeviceOnce(id);
                            OnDeviceListChanged?.Invoke(id, D16Info);
                        }
                        else
                        {
                            D16Info.isOnLine = isOnLine;
                            D16Info.deviveInfo = info;
                            // A screen first met through GetScreenInfo is cleared now, once.
                            ClearDeviceOnce(id);

                            // For an entry that already existed, listeners are notified only when
                            // ConfirmCallbackOnce returns true.
                            if (D16Info.ConfirmCallbackOnce())
                            {
                                OnDeviceListChanged?.Invoke(id, D16Info);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Central reply handler; replies from devices not in devicesDic are dropped. File list
        /// replies fill imagesList before the Continue methods run, which matters because
        /// ContinueClearDeviceOnce deletes exactly that list.
        /// </summary>
        private void ResolvedInfoReport(Device device, ResolveInfo ri)
        {
            string id = device.GetDeviceInfo().deviceID;

            D16ScreenInfo D16Info = null;
            if (!devicesDic.TryGetValue(id, out D16Info))
            {
                return;
            }

            if (ri.method == SdkMethod.GetServer.ToString())
            {
                ServerInfo data = (ServerInfo)ri.returnInfo;
            }
            else if (ri.method == SdkMethod.GetEthernet.ToString())
            {
                EthernetInfo data = (EthernetInfo)ri.returnInfo;
            }
            else if (ri.method == SdkMethod.ReadbackFileList.ToString())
            {
                if (ri.returnInfo is ReadbackFileListInfo)
                {
                    List<FileSession> fileList = ((ReadbackFileListInfo)ri.returnInfo).fileList;

                    foreach (FileSession fs in fileList)
                    {
                        string fileName = fs.name;
                        // The two configuration files are never collected, so the clear sequence
                        // leaves them on the device.
                        if (fileName == "config.xml" || fileName == "fpga.xml")
                        {
                        }
                        else
                        {
                            // This only logs: a partial file such as existSize 512 of size 1024 is
                            // logged, while an empty file with size 0 is not logged but is still
                            // excluded below.
                            if (fs.existSize != fs.size || fs.size == 0)
                            {
                                if (fs.existSize < fs.size)
                                {
                                    if (fs.size > 0)
                                    {
                                        SimpleLog.Log($"FileSesion: file size error | {fs.existSize} / {fs.size}", SimpleLog.Severity.Info, true);
                                    }
                                }
                            }

                            if (fs.type == "image" || fs.type == "tempImage")
                            {
                                // A file counts only if fully present and non-empty: 1024 of 1024
                                // passes, while 0 of 0 and 512 of 1024 do not.
                                bool isValid = ((fs.existSize == fs.size) && (fs.size != 0));

                                if (isValid)
                                {
                                    // Names with an invalid file type are skipped, and the IndexOf
                                    // check keeps duplicates out when file lists are read more
                                    // than once.
                                    if (Device.GetHFileType(fs.name) != HFileType.Invalid)
                                    {
                                        string imgName = fs.name;
                                        if (D16Info.imagesList.IndexOf(imgName) < 0)
                                        {
                                            D16Info.imagesList.Add(imgName);
                                        }
                                    }
                                }
                            }

                            if (fs.type == "video" || fs.type == "tempVideo")
                            {
                                bool isValid = ((fs.existSize == fs.size) && (fs.size != 0));

                                if (isValid)
                                {
                                    string videoName = fs.name;
                                }
                            }
                        }
                    }
                }
            }

            SimpleLog.Log($"SCR: {id} {ri.method} {ri.cmdType} {ri.errorCode}", SimpleLog.Severity.Info, true);

            // Every reply is offered to all three handlers in this order; each checks its own
            // state and ignores replies that do not match.
            ContinueHeartbeat(ri);
            ContinueClearDeviceOnce(ri);
            ContinueDisplaying(ri);
        }


        /// <summary>
        /// Restarts the watchdog only for a heartbeat answer whose error code is kSuccess; failed
        /// heartbeats and other replies leave the running timer untouched, so it can still fire.
        /// </summary>
        private void ContinueHeartbeat(ResolveInfo ri)
        {
            string id = ri.ownerDevice.GetDeviceInfo().deviceID;
            D16ScreenInfo D16Info = null;
            if (!devicesDic.TryGetValue(id, out D16Info))
            {
                return;
            }

            if (ri.cmdType.ToString().Equals("kTcpHeartbeatAnswer"))
            {
                string rep = ri.errorCode.ToString();
                if (rep.Equals("kSuccess"))
                {
                    Awake(comMgr);
                }
            }
        }


        /// <summary>
        /// Keeps at most one pending watchdog by clearing the previous timeout before setting a new
        /// 240000 ms one. When it fires, it restarts the LAN scan on the manager passed in.
        /// </summary>
        public void Awake(HDCommunicationManager cmd_mgr)
        {
            if (deviceTimeout != null)
            {
                deviceTimeout.Clear();
            }

            deviceTimeout = Timeout.Set(240000, (param) =>
            {
                SimpleLog.Log("Screen heart beat stops 4 minutes ago!. Re-scan local network <only once>.", SimpleLog.Severity.Info, true);
                HDCommunicationManager com_mgr = (HDCommunicationManager)param;

                com_mgr.StartScanLANDevice();
                return 0;
            }, cmd_mgr);
        }


        /// <summary>
        /// Only requests the list; the reply comes later through ResolvedInfoReport, which fills
        /// imagesList.
        /// </summary>
        private void ReadDeviceImages(string deviceId)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                Device device = GetDeviceByID(screen.screenID);
                if (device == null)
                {
                    return;
                }
                device.ReadbackFileList();
            }
        }

        /// <summary>
        /// Deletes every collected image name in one request, then empties the local list without
        /// waiting for the reply; if the device is not found, the list is kept.
        /// </summary>
        private void RemoveDeviceImages(string deviceId)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                SimpleLog.Log($"RemoveDeviceImages: {screen.screenID}", SimpleLog.Severity.Info, true);

                Device device = GetDeviceByID(screen.screenID);
                if (device == null)
                {
                    return;
                }
                device.DeleteFile(screen.imagesList);
                screen.imagesList.Clear();
            }
        }

        /// <summary>
        /// Deletes a single file by name and drops currentFileInfo; ContinueDisplaying advances
        /// from step 1 when a DeleteFiles reply arrives.
        /// </summary>
        private void ClearImageFile(string deviceId, String fileName)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                SimpleLog.Log($"ClearImageFile: {deviceId}", SimpleLog.Severity.Info, true);

                Device device = GetDeviceByID(deviceId);
                if (device == null)
                {
                    return;
                }
                List<string> list = new List<string>();
                list.Add(fileName);

                device.DeleteFile(list);
                currentFileInfo = null;
            }
        }
        /// <summary>
        /// Queues the full local path with vedioAndAudio false, stores the returned upload info on
        /// the screen entry and starts the transfer; ContinueDisplaying moves on when a
        /// kFileEndAnswer arrives at step 2.
        /// </summary>
        private void UploadImage(string deviceId, String FileName)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                Device device = GetDeviceByID(deviceId);
                if (device == null)
                {
                    return;
                }
                bool vedioAndAudio = false;
                screen.currentFileInfo = device.AddUploadFile(FileName, vedioAndAudio);
                device.StartUploadFile();
            }
        }
        /// <summary>
        /// Deletes the program with SingleProgramGUID and appends the reply XML; this is the last
        /// step of the clear sequence.
        /// </summary>
        private void RemoveDeviceProgram(string deviceId)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                SimpleLog.Log($"RemoveDeviceProgram: {screen.screenID}", SimpleLog.Severity.Info, true);

                Device device = GetDeviceByID(screen.screenID);
                if (device == null)
                {
                    return;
                }

                ProgramParam param = new ProgramParam() { guid = SingleProgramGUID };
                HdProgram program = new HdProgram(param);
                string replyXmlString = device.DeleteDeviceProgram(program);

                LastXmlResponse.Add(replyXmlString);
            }
        }

        /// <summary>
        /// Builds a new screen holding one normal program, one area at 0,0 sized to the device's
        /// reported screen width and height, and one image item naming imageName. It then sends the
        /// screen and appends the reply XML.
        /// </summary>
        private void SendImageProgram(string deviceId, String imageName)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(deviceId, out screen))
            {
                Device device = GetDeviceByID(deviceId);
                if (device == null)
                {
                    return;
                }

                ScreenParam param = new ScreenParam() { isNewScreen = true };
                HdScreen screenParam = new HdScreen(param);

                // Uses the same GUID that RemoveDeviceProgram deletes.
                ProgramParam paramProg = new ProgramParam() { type = ProgramType.kNormalProgram, guid = SingleProgramGUID };
                HdProgram programParam = new HdProgram(paramProg);

                screenParam.Programs.Add(programParam);

                var sArea = new AreaParam();
                sArea.x = 0;
                sArea.y = 0;
                sArea.width = device.GetDeviceInfo().screenWidth;
                sArea.height = device.GetDeviceInfo().screenHeight;
                sArea.guid = AreaGUID;
                HdArea area = programParam.AddArea(sArea);

                var sImage = new ImageAreaItemParam();
                sImage.guid = AreaImageItemGUID;
                sImage.file = imageName;
                sImage.effect.inEffet = EffectType.NoEffect;
                sImage.effect.outEffet = EffectType.NoEffect;
                sImage.effect.inSpeed = 4;
                sImage.effect.outSpeed = 4;
                sImage.effect.duration = 3;

                area.AddImage(sImage);

                string replyXmlString = device.SendScreen(screenParam);

                LastXmlResponse.Add(replyXmlString);
            }
        }

        /// <summary>
        /// Asking about an unknown ID adds a placeholder with the callback. When the device later
        /// reports online, MsgReport treats it as known and clears it once through
        /// ClearDeviceOnce.
        /// </summary>
        public void GetScreenInfo(string screeID, Action<Object> callback)
        {
            D16ScreenInfo screen = null;
            if (devicesDic.TryGetValue(screeID, out screen))
            {
                // For a known screen, the callback is replaced and ConfirmCallbackOnce is called
                // right away instead of waiting for the next online report.
                screen.SetCallback(callback);
                screen.ConfirmCallbackOnce();
            }
            else
            {
                // The placeholder is added without starting the clear sequence; MsgReport starts
                // it when the device reports.
                screen = new D16ScreenInfo(callback);
                screen.screenID = screeID;
                devicesDic.Add(screeID, screen);
            }
        }
    }



}
