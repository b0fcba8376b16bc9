/*
 * Scans for unpaired Bluetooth LE devices whose names start with "PADDLE", connects to one of them
 * through a single shared instance, and exchanges raw bytes with it over two GATT characteristics.
 * A device watcher keeps the Devices list and passes it to whenDeviceWatched after each add,
 * update or removal. ConnectDevice resolves the device, then SelectDeviceService finds the service
 * and starts the write and read characteristic lookups side by side; whichever lookup sees both
 * characteristics set stops the watcher and reports true through whenDeviceIsConnected. Failures
 * along that chain report false. Notifications from the read characteristic go to
 * whenReceivedData, and SendData writes to the write characteristic.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.InteropServices;
using Windows.Foundation;
using System.Threading;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace AlnoVia
{
    public class BluetoothLECode
    {
        /// <summary>
        /// Private, so the only way to get an instance is SharedBluetoothLECode.
        /// </summary>
        private BluetoothLECode() { }

        /// <summary>
        /// Used only to guard the first creation of uniqueInstance.
        /// </summary>
        private static readonly object locker = new object();
        private static BluetoothLECode uniqueInstance = null;

        /// <summary>
        /// The outer null test skips the lock once the instance exists; the second test inside the
        /// lock makes a thread that waited for the lock return the instance another thread just
        /// built instead of building a second one. Every path returns the same uniqueInstance.
        /// </summary>
        public static BluetoothLECode SharedBluetoothLECode()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BluetoothLECode();
                        return uniqueInstance;
                    }
                    return uniqueInstance;
                }
            }
            return uniqueInstance;
        }

        /// <summary>
        /// Receives the Devices list object itself rather than a copy, so the receiver sees later
        /// additions and removals through the same reference.
        /// </summary>
        public delegate void WhenDeviceWatched(List<DeviceInformation> devices);
        public WhenDeviceWatched whenDeviceWatched = null;

        public delegate void WhenReceivedData(byte[] data);
        /// <summary>
        /// Receives the bytes of each value pushed by the read characteristic.
        /// </summary>
        public WhenReceivedData whenReceivedData = null;

        public delegate void WhenDeviceIsConnected(bool isConnected);
        /// <summary>
        /// Gets true once both characteristics are found, and false on lookup failures, disconnects
        /// and DisconnectDevice.
        /// </summary>
        public WhenDeviceIsConnected whenDeviceIsConnected = null;
        /// <summary>
        /// While true, ConnectDevice returns at once for the same id; failure paths and the success
        /// report clear it.
        /// </summary>
        private bool isConnecting = false;

        List<DeviceInformation> Devices = new List<DeviceInformation>();
        /// <summary>
        /// Id of the device being connected; failure paths set it to "", and it starts as null.
        /// </summary>
        private string CurrentDeviceId { get; set; }
        private BluetoothLEDevice CurrentDevice { get; set; }
        private string CurrentDeviceName = "";
        /// <summary>
        /// The service lookup filters by this id and keeps the first match.
        /// </summary>
        private const string ServiceGuid = "0000FFF0-0000-1000-8000-00805F9B34FB";
        private GattDeviceService CurrentService { get; set; }
        private const string WriteCharacteristicGuid = "0000FFF2-0000-1000-8000-00805F9B34FB";
        private GattCharacteristic CurrentReadCharacteristic { get; set; }
        private GattCharacteristic CurrentWriteCharacteristic { get; set; }
        private const string ReadCharacteristicGuid = "0000FFF1-0000-1000-8000-00805F9B34FB";

        private const string NotifyCharacteristicGuid = "00002902-0000-1000-8000-00805F9B34FB";
        private GattCharacteristic CurrentNotifyCharacteristic { get; set; }
        /// <summary>
        /// Picks the first entry from both the service list and each characteristic list.
        /// </summary>
        private const int CHARACTERISTIC_INDEX = 0;
        /// <summary>
        /// Written to the read characteristic's configuration descriptor so the device pushes value
        /// changes.
        /// </summary>
        private const GattClientCharacteristicConfigurationDescriptorValue CHARACTERISTIC_NOTIFICATION_TYPE = GattClientCharacteristicConfigurationDescriptorValue.Notify;

        /// <summary>
        /// Connection-phase flag. SelectDeviceService sets it once a service is found, and it is
        /// cleared when the descriptor write ends or the read characteristic is not found. While
        /// it is set, a Disconnected status on the current device raises no callback.
        /// </summary>
        private bool asyncLock = false;

        private DeviceWatcher deviceWatcher;

        public void StartBleDeviceWatcher()
        {
            // Each found device comes with its address and connected state.
            string[] requestedProperties = new string[] { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };

            // A watcher still running from an earlier Start is stopped first.
            StopBleDeviceWatcher();
            // The selector limits results to unpaired LE devices, reported as association
            // endpoints.
            deviceWatcher =
                    DeviceInformation.CreateWatcher(
                        BluetoothLEDevice.GetDeviceSelectorFromPairingState(false),
                        requestedProperties,
                        DeviceInformationKind.AssociationEndpoint);

            // Emptied so a new scan lists only devices reported by the new watcher.
            Devices.Clear();
            // Handlers are attached before Start so no event from the new scan is missed.
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;

            deviceWatcher.Start();
        }

        /// <summary>
        /// Stop is called only in the two running states; in any other state the watcher is just
        /// dropped. The reference is cleared either way, so the next Start builds a fresh watcher.
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            if (deviceWatcher != null)
            {
                if (DeviceWatcherStatus.Started == deviceWatcher.Status || DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }
                deviceWatcher = null;
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Devices without the prefix never enter the list, so later Updated and Removed events
            // for them find no entry and do nothing.
            if (!args.Name.StartsWith("PADDLE"))
            {
                return;
            }
            // One entry per id; the listener is still called when the id was already present.
            if (!Devices.Exists(d => d.Id == args.Id))
            {
                Devices.Add(args);
            }
            if (whenDeviceWatched != null)
            {
                whenDeviceWatched(Devices);
            }
        }
        /// <summary>
        /// Merges the update into the stored DeviceInformation in place and reports; ids not in the
        /// list are ignored without a callback.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                if (args.Id == Devices[i].Id)
                {
                    Devices[i].Update(args);
                    if (whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Removes the first entry with a matching id and returns at once, so the index shift from
        /// the removal never affects the loop.
        /// </summary>
        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                if (args.Id == Devices[i].Id)
                {
                    Devices.Remove(Devices[i]);
                    if (whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    return;
                }
            }
        }


        /// <summary>
        /// Returns once the device request is issued, not when the connection is done; the outcome
        /// arrives only through whenDeviceIsConnected. For example, calling it twice with "A" in
        /// quick succession makes the second call return at the first check, because isConnecting
        /// is true and CurrentDeviceId is "A". A fully connected device with the same id also
        /// returns early.
        /// </summary>
        public async Task ConnectDevice(string deviceId)
        {
            if ((this.isConnecting && this.CurrentDeviceId == deviceId) || (this.CurrentDeviceId != ""
                && this.CurrentDevice != null && this.CurrentDevice.DeviceId == deviceId && this.CurrentService != null
                && this.CurrentReadCharacteristic != null && this.CurrentWriteCharacteristic != null))
            {
                return;
            }
            if (CurrentDevice != null)
            {
                // Unsubscribing before disposal keeps a disconnect of the old device from
                // reporting false during the new attempt.
                CurrentDevice.ConnectionStatusChanged -= this.CurrentDevice_ConnectionStatusChanged;
                CurrentDevice.Dispose();
                CurrentDevice = null;
            }
            if (CurrentService != null)
            {
                CurrentService.Dispose();
                CurrentService = null;
            }
            // The characteristics belong to the disposed service, so they are dropped with it.
            this.CurrentReadCharacteristic = null;
            this.CurrentWriteCharacteristic = null;
            // Blocks the calling thread for 200 ms between teardown and the new request.
            Thread.Sleep(200);
            this.CurrentDeviceId = deviceId;
            this.isConnecting = true;
            try
            {
                // The result arrives in this handler later. The catch below covers only issuing
                // the request and attaching the handler; exceptions thrown inside the handler do
                // not reach it.
                BluetoothLEDevice.FromIdAsync(deviceId).Completed = async (asyncInfo, asyncStatus) =>
                {
                    // A device that is no longer available completes with a null result.
                    if (AsyncStatus.Completed == asyncStatus && asyncInfo.GetResults() != null)
                    {
                        this.CurrentDevice = asyncInfo.GetResults();
                        this.CurrentDeviceName = this.CurrentDevice.Name;
                        this.CurrentDevice.ConnectionStatusChanged += this.CurrentDevice_ConnectionStatusChanged;
                        // Only starts the service lookup; the connection result is reported by the
                        // later lookup handlers.
                        await this.SelectDeviceService();
                    }
                    else
                    {
                        // Resetting the flag and id lets a retry with the same id get past the
                        // early return.
                        this.isConnecting = false;
                        this.CurrentDeviceId = "";
                        if (this.whenDeviceIsConnected != null)
                        {
                            this.whenDeviceIsConnected(false);
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                Log.Error("BLE: No device found" + ex.ToString());
                if (this.whenDeviceIsConnected != null)
                {
                    this.whenDeviceIsConnected(false);
                }
            }

        }

        private void CurrentDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // A Disconnected status while a device is held reports false once, then sets asyncLock
            // so repeated Disconnected events stay silent until the flag is cleared again.
            // isConnecting and the id are reset so a later ConnectDevice with the same id
            // proceeds; the device object itself is released only by ConnectDevice or
            // DisconnectDevice.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && this.CurrentDevice != null)
            {
                if (!asyncLock)
                {
                    if (this.whenDeviceIsConnected != null)
                    {
                        this.whenDeviceIsConnected(false);
                    } 
                    this.asyncLock = true;
                    this.isConnecting = false;
                    this.CurrentDeviceId = "";
                }
            }
            else if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                if (this.whenDeviceIsConnected != null)
                {
                    this.whenDeviceIsConnected(false);
                }
            }

        }
        /// <summary>
        /// Asks the device for services matching ServiceGuid and takes the first. The write and
        /// read lookups are started without being awaited, so they run concurrently and can finish
        /// in either order. Zero services, an exception while reading the result, or an operation
        /// that did not complete reports false; on that last path isConnecting and CurrentDeviceId
        /// keep their values.
        /// </summary>
        private async Task SelectDeviceService()
        {
            this.CurrentDevice.GetGattServicesForUuidAsync(new Guid(ServiceGuid)).Completed = (asyncInfo, asyncStatus) =>
            {
                if (AsyncStatus.Completed == asyncStatus)
                {
                    try
                    {
                        GattDeviceServicesResult Result = asyncInfo.GetResults();
                        if (Result.Services.Count > 0)
                        {
                            this.CurrentService = Result.Services[CHARACTERISTIC_INDEX];
                            if (this.CurrentService != null)
                            {
                                // Set before the lookups so Disconnected events are not reported
                                // while the lookups and the descriptor write are in progress.
                                this.asyncLock = true;
                                this.GetCurrentWriteCharacteristic();
                                this.GetCurrentReadCharacteristic();
                            }
                        }
                        else
                        {
                            this.isConnecting = false;
                            this.CurrentDeviceId = "";
                            Log.Info("BLE: Services count = 0(" + CurrentDeviceName + ")");
                            if (this.whenDeviceIsConnected != null)
                            {
                                this.whenDeviceIsConnected(false);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        this.isConnecting = false;
                        this.CurrentDeviceId = "";
                        Log.Error("BLE: No service found(" + CurrentDeviceName + ")");
                        if (this.whenDeviceIsConnected != null)
                        {
                            this.whenDeviceIsConnected(false);
                        }
                    }
                }
                else
                {
                    if (this.whenDeviceIsConnected != null)
                    {
                        this.whenDeviceIsConnected(false);
                    }
                }
            };
        }
        /// <summary>
        /// Stores the first matching characteristic. It reports true only if the read
        /// characteristic is already present; otherwise the read handler reports. Zero results
        /// reset the attempt and report false, and an operation that did not complete only reports
        /// false.
        /// </summary>
        private async Task GetCurrentWriteCharacteristic()
        {
            this.CurrentService.GetCharacteristicsForUuidAsync(new Guid(WriteCharacteristicGuid)).Completed = async (asyncInfo, asyncStatus) =>
            {
                if (AsyncStatus.Completed == asyncStatus)
                {
                    GattCharacteristicsResult Result = asyncInfo.GetResults();

                    if (Result.Characteristics.Count > 0)
                    {
                        this.CurrentWriteCharacteristic = Result.Characteristics[CHARACTERISTIC_INDEX];
                        // When the read lookup finished first, the connection is reported here.
                        if (this.CurrentReadCharacteristic != null)
                        {
                            // Scanning stops once connected, and the Devices list keeps its last
                            // contents.
                            this.StopBleDeviceWatcher();
                            if (this.whenDeviceIsConnected != null)
                            {
                                this.whenDeviceIsConnected(true);
                                this.isConnecting = false;
                            }
                        }
                    }
                    else
                    {
                        this.isConnecting = false;
                        this.CurrentDeviceId = "";
                        Log.Info("CurrentWriteCharacteristic count = 0(" + CurrentDeviceName + ")");
                        if (this.whenDeviceIsConnected != null)
                        {
                            this.whenDeviceIsConnected(false);
                        }
                    }
                }
                else
                {
                    if (this.whenDeviceIsConnected != null)
                    {
                        this.whenDeviceIsConnected(false);
                    }
                }
            };
        }
        /// <summary>
        /// Stores the first matching characteristic, subscribes to its changes and enables
        /// notifications. Zero results, or an operation that did not complete, report false and
        /// clear asyncLock, because no descriptor write will follow to clear it.
        /// </summary>
        private async Task GetCurrentReadCharacteristic()
        {
            this.CurrentService.GetCharacteristicsForUuidAsync(new Guid(ReadCharacteristicGuid)).Completed = async (asyncInfo, asyncStatus) =>
            {
                if (AsyncStatus.Completed == asyncStatus)
                {
                    GattCharacteristicsResult Result = asyncInfo.GetResults();

                    if (Result.Characteristics.Count > 0)
                    {
                        this.CurrentReadCharacteristic = Result.Characteristics[CHARACTERISTIC_INDEX];
                        // Requests no encryption or authentication for this characteristic's GATT
                        // operations.
                        this.CurrentReadCharacteristic.ProtectionLevel = GattProtectionLevel.Plain;
                        // The handler is attached before the descriptor write so values pushed
                        // right after the write are caught.
                        this.CurrentReadCharacteristic.ValueChanged += this.Characteristic_ValueChanged;
                        // Awaiting this only waits for the descriptor write to be issued; the
                        // write completes later in its own handler, so the true report below can
                        // come before notifications are on.
                        await this.EnableNotifications(this.CurrentReadCharacteristic);

                        // Connection is reported as true only when both characteristics have
                        // arrived. The write lookup runs concurrently; if it finishes after this
                        // point, its own handler raises the true callback.
                        if (this.CurrentReadCharacteristic != null && this.CurrentWriteCharacteristic != null)
                        {
                            this.StopBleDeviceWatcher();

                            if (this.whenDeviceIsConnected != null)
                            {
                                this.whenDeviceIsConnected(true);
                                this.isConnecting = false;
                            }
                        }
                    }
                    else
                    {
                        this.isConnecting = false;
                        this.CurrentDeviceId = "";
                        this.asyncLock = false;
                        Log.Info("CurrentReadCharacteristic count = 0(" + CurrentDeviceName + ")");
                        if (this.whenDeviceIsConnected != null)
                        {
                            this.whenDeviceIsConnected(false);
                        }
                    }
                }
                else
                {
                    this.asyncLock = false;
                    if (this.whenDeviceIsConnected != null)
                    {
                        this.whenDeviceIsConnected(false);
                    }
                }
            };
        }

        /// <summary>
        /// Writes the Notify setting to the characteristic's configuration descriptor. Once the
        /// write finishes with any GATT status, asyncLock is cleared, which ends the connection
        /// phase for the disconnect handler. A write that fails or is cancelled also clears the
        /// flag and reports false.
        /// </summary>
        private async Task EnableNotifications(GattCharacteristic characteristic)
        {
            characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(CHARACTERISTIC_NOTIFICATION_TYPE).Completed = async (asyncInfo, asyncStatus) =>
            {
                if (AsyncStatus.Completed == asyncStatus)
                {
                    if (asyncInfo.GetResults() == GattCommunicationStatus.Unreachable)
                    {
                        if (this.CurrentNotifyCharacteristic != null)
                        {
                            if (!this.asyncLock)
                            {
                                await this.EnableNotifications(this.CurrentNotifyCharacteristic);
                            }
                        }
                    }
                    this.asyncLock = false;
                }
                else
                {
                    this.asyncLock = false;
                    if (this.whenDeviceIsConnected != null)
                    {
                        this.whenDeviceIsConnected(false);
                    }
                }
            };
        }

        /// <summary>
        /// Only values from the read characteristic are passed on; the buffer is copied into a new
        /// byte array for each event.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (sender.Uuid == new Guid(ReadCharacteristicGuid))
            {
                Byte[] data;
                CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);

                if (this.whenReceivedData != null)
                {
                    this.whenReceivedData(data);
                }
            }
        }



        /// <summary>
        /// Releases the read characteristic's handler, the characteristics, the service and the
        /// device, and clears the connection state so that a later ConnectDevice with the same id
        /// connects anew; listeners are always told false.
        /// </summary>
        public void DisconnectDevice()
        {
            if (this.CurrentReadCharacteristic != null)
            {
                // Unsubscribing before the reference is dropped stops values from reaching
                // whenReceivedData after disconnect.
                this.CurrentReadCharacteristic.ValueChanged -= this.Characteristic_ValueChanged;
                this.CurrentReadCharacteristic = null;
            }
            this.CurrentWriteCharacteristic = null;
            // Order is characteristics first, then the service that owns them, then the device;
            // asyncLock is left as it is.
            if (this.CurrentService != null)
            {
                this.CurrentService.Dispose();
                this.CurrentService = null;
            }
            if (this.CurrentDevice != null)
            {
                this.CurrentDevice.ConnectionStatusChanged -= this.CurrentDevice_ConnectionStatusChanged;
                this.CurrentDevice.Dispose();
                this.CurrentDevice = null;
            }
            this.CurrentDeviceId = "";
            this.isConnecting = false;
            if (this.whenDeviceIsConnected != null)
            {
                this.whenDeviceIsConnected(false);
            }
        }

        /// <summary>
        /// Does nothing while the write characteristic is null, so data sent before the connection
        /// completes is dropped without a log entry.
        /// </summary>
        public async Task SendData(byte[] data)
        {
            if (this.CurrentWriteCharacteristic != null)
            {
                // WriteWithResponse waits for the device to acknowledge; any other status than
                // Success logs the bytes read as ASCII text, and exceptions from the write reach
                // the caller's await.
                if (GattCommunicationStatus.Success != await this.CurrentWriteCharacteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(data), GattWriteOption.WriteWithResponse))
                {
                    Log.Error("BLE: Send data failed." + Encoding.ASCII.GetString(data));
                }
            }
        }

    
    }
}
