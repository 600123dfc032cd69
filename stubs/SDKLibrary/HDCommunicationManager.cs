// Stands in for the LED screen vendor SDK (SDKLibrary): the D16 screen is a device we lack. The LAN
// scan finds the devices named in the environment variable HDSDK_DEVICES (comma-separated ids) and
// reports each one "online"; while scanned, every device answers a heartbeat once a minute.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SDKLibrary
{
    public class HDCommunicationManager
    {
        const int HeartbeatMs = 60 * 1000;

        public event Action<Device, string> MsgReport;
        public event Action<Device, ResolveInfo> ResolvedInfoReport;

        readonly List<Device> devices = new List<Device>();
        Timer heartbeat;

        public HDCommunicationManager()
        {
        }

        // The address and port name the local end of the search; the devices found are the ones in
        // HDSDK_DEVICES. The answer comes a moment later, as a device's reply over the LAN would.
        public void StartScanLANDevice(string ip, int port)
        {
            lock (devices)
            {
                if (heartbeat == null)
                {
                    heartbeat = new Timer(state => Heartbeat(), null, HeartbeatMs, HeartbeatMs);
                }
            }
            Task.Delay(100).ContinueWith(t =>
            {
                string ids = Environment.GetEnvironmentVariable("HDSDK_DEVICES") ?? "";
                foreach (string part in ids.Split(','))
                {
                    string id = part.Trim();
                    if (id.Length == 0) continue;
                    Device device;
                    lock (devices)
                    {
                        device = devices.Find(d => d.GetDeviceInfo().deviceID == id);
                        if (device == null)
                        {
                            device = new Device(this, id);
                            devices.Add(device);
                        }
                    }
                    MsgReport?.Invoke(device, "online");
                }
            });
        }

        public void Stop()
        {
            lock (devices)
            {
                heartbeat?.Dispose();
                heartbeat = null;
                devices.Clear();
            }
        }

        public List<Device> GetDevices()
        {
            lock (devices)
            {
                return new List<Device>(devices);
            }
        }

        void Heartbeat()
        {
            foreach (Device device in GetDevices())
            {
                device.Heartbeat();
            }
        }

        internal void Report(Device device, ResolveInfo info)
        {
            ResolvedInfoReport?.Invoke(device, info);
        }
    }
}
