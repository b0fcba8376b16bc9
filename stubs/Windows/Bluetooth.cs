// Stand-in for Windows.Devices.Bluetooth, part of the stand-in for Windows' Bluetooth API
// (stubs/Windows): a reader of the setting BLUETOOTH_STANDIN_DEVICES is reached over TCP at its
// entry's endpoint, where a test, socat or a script plays it.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    public enum BluetoothCacheMode
    {
        Uncached
    }

    /// <summary>
    /// A Bluetooth LE reader: its link is a TCP connection, it offers the FFF0 service, and every
    /// chunk its peer sends is notified on FFF1 once notifications are asked for.
    /// </summary>
    public class BluetoothLEDevice : IDisposable
    {
        internal static readonly Guid ServiceUuid = new Guid("0000FFF0-0000-1000-8000-00805F9B34FB");
        internal static readonly Guid NotifyUuid = new Guid("0000FFF1-0000-1000-8000-00805F9B34FB");
        internal static readonly Guid WriteUuid = new Guid("0000FFF2-0000-1000-8000-00805F9B34FB");

        private readonly TcpClient link;
        private volatile bool disposed;

        private BluetoothLEDevice(StandInDevice device, TcpClient link)
        {
            DeviceId = device.Id;
            Name = device.Name;
            this.link = link;
            ConnectionStatus = BluetoothConnectionStatus.Connected;
        }

        public string DeviceId { get; private set; }
        public string Name { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return StandInDevice.Selector("BLE", pairingState);
        }

        /// <summary>
        /// Opens the link; the result is null when the reader has gone, and the operation ends in
        /// Error when the id is no reader's or the reader refuses.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return AsyncOperation<BluetoothLEDevice>.OnRadio(() =>
            {
                var device = StandInDevice.Find(deviceId, "BLE");
                return device == null ? null : new BluetoothLEDevice(device, Link.Open(device.Host, device.Port));
            });
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return AsyncOperation<GattDeviceServicesResult>.OnRadio(() =>
                new GattDeviceServicesResult(serviceUuid == ServiceUuid ? new[] { new GattDeviceService(this) } : new GattDeviceService[0]));
        }

        internal void Write(byte[] data)
        {
            link.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Raises every chunk from the peer on the characteristic; when the peer closes, the status
        /// turns Disconnected and ConnectionStatusChanged is raised.
        /// </summary>
        internal void StartNotifications(GattCharacteristic characteristic)
        {
            Task.Factory.StartNew(() =>
            {
                var buffer = new byte[1024];
                try
                {
                    int count;
                    while ((count = link.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        characteristic.Notify(buffer.Take(count).ToArray());
                    }
                }
                catch (Exception)
                {
                }
                if (!disposed)
                {
                    ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                    ConnectionStatusChanged?.Invoke(this, null);
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            disposed = true;
            Link.Close(link);
        }
    }

    /// <summary>
    /// A Bluetooth classic (SPP) reader: it lists one RFCOMM service, its serial port, reached at
    /// the entry's endpoint.
    /// </summary>
    public class BluetoothDevice
    {
        private readonly StandInDevice device;

        private BluetoothDevice(StandInDevice device)
        {
            this.device = device;
        }

        public string Name
        {
            get { return device.Name; }
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return StandInDevice.Selector("SPP", pairingState);
        }

        /// <summary>
        /// Null when the reader has gone; Error when the id is no reader's.
        /// </summary>
        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId)
        {
            return AsyncOperation<BluetoothDevice>.OnRadio(() =>
            {
                var device = StandInDevice.Find(deviceId, "SPP");
                return device == null ? null : new BluetoothDevice(device);
            });
        }

        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesAsync(BluetoothCacheMode cacheMode)
        {
            return AsyncOperation<RfcommDeviceServicesResult>.OnRadio(() => new RfcommDeviceServicesResult(new[]
            {
                new RfcommDeviceService(new HostName(device.Host), device.Port)
            }));
        }
    }
}
