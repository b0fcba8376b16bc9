// Stand-in for Windows.Devices.Enumeration, part of the stand-in for Windows' Bluetooth API
// (stubs/Windows): a watcher that lists the readers named by the setting BLUETOOTH_STANDIN_DEVICES.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopped
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The stand-in's updates carry no property but the Id, so there is nothing to take over.
        /// </summary>
        public void Update(DeviceInformationUpdate updateInfo)
        {
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(StandInDevice.KindOfSelector(aqsFilter));
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    /// <summary>
    /// Start raises Added for each reader of its kind in the setting, then reads the setting again
    /// every few hundred milliseconds: Added for a reader that came, Removed for one that went.
    /// </summary>
    public class DeviceWatcher
    {
        private const int PollMilliseconds = 300;
        private readonly string kind;
        private readonly List<string> seenIds = new List<string>();
        private volatile bool stopped;

        internal DeviceWatcher(string kind)
        {
            this.kind = kind;
            Status = DeviceWatcherStatus.Created;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
#pragma warning disable 67 // a reader of the setting never changes but by leaving, so Updated is never raised
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
#pragma warning restore 67
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public DeviceWatcherStatus Status { get; private set; }

        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            Task.Factory.StartNew(() =>
            {
                Poll();
                if (!stopped)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                }
                while (!stopped)
                {
                    Thread.Sleep(PollMilliseconds);
                    Poll();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            stopped = true;
            Status = DeviceWatcherStatus.Stopped;
        }

        private void Poll()
        {
            var inRange = StandInDevice.InRange(kind);
            foreach (var id in seenIds.ToArray())
            {
                if (!stopped && !inRange.Exists(d => d.Id == id))
                {
                    seenIds.Remove(id);
                    Removed?.Invoke(this, new DeviceInformationUpdate(id));
                }
            }
            foreach (var device in inRange)
            {
                if (!stopped && !seenIds.Contains(device.Id))
                {
                    seenIds.Add(device.Id);
                    Added?.Invoke(this, new DeviceInformation(device.Id, device.Name));
                }
            }
        }
    }

    /// <summary>
    /// A reader in range: an entry KIND:NAME@HOST:PORT of the setting BLUETOOTH_STANDIN_DEVICES
    /// (entries separated by ';', KIND being BLE or SPP). The entry is the device's Id, and its TCP
    /// endpoint is the reader.
    /// </summary>
    internal class StandInDevice
    {
        public const string Setting = "BLUETOOTH_STANDIN_DEVICES";
        private const string KindTag = "StandIn.Kind:=";

        public string Id;
        public string Name;
        public string Host;
        public string Port;

        public static string Selector(string kind, bool pairingState)
        {
            return KindTag + kind + " AND StandIn.IsPaired:=" + pairingState;
        }

        public static string KindOfSelector(string selector)
        {
            int at = selector.IndexOf(KindTag);
            return at < 0 ? "" : selector.Substring(at + KindTag.Length, 3);
        }

        /// <summary>
        /// Reads the setting anew; entries that do not fit the form are passed over.
        /// </summary>
        public static List<StandInDevice> InRange(string kind)
        {
            return Parse(Environment.GetEnvironmentVariable(Setting) ?? "", kind);
        }

        private static List<StandInDevice> Parse(string setting, string kind)
        {
            var devices = new List<StandInDevice>();
            foreach (var part in setting.Split(';'))
            {
                var entry = part.Trim();
                int kindEnd = entry.IndexOf(':');
                int nameEnd = entry.LastIndexOf('@');
                int hostEnd = entry.LastIndexOf(':');
                if (kindEnd > 0 && nameEnd > kindEnd && hostEnd > nameEnd && entry.Substring(0, kindEnd) == kind)
                {
                    devices.Add(new StandInDevice
                    {
                        Id = entry,
                        Name = entry.Substring(kindEnd + 1, nameEnd - kindEnd - 1),
                        Host = entry.Substring(nameEnd + 1, hostEnd - nameEnd - 1),
                        Port = entry.Substring(hostEnd + 1)
                    });
                }
            }
            return devices;
        }

        /// <summary>
        /// The reader with this Id while it is in the setting, null once it has gone, as Windows
        /// answers for a device that is no longer available; an Id that is no entry of this kind
        /// throws.
        /// </summary>
        public static StandInDevice Find(string id, string kind)
        {
            if (Parse(id, kind).Count != 1)
            {
                throw new ArgumentException("No reader can have the id " + id);
            }
            return InRange(kind).Find(d => d.Id == id);
        }
    }
}
